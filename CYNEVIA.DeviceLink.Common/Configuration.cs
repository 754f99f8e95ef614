using System.IO;

namespace CYNEVIA.DeviceLink.Common
{
    /// <summary>
    /// Settings kept in files beside this assembly, so that they last from one run to the next.
    /// </summary>
    public static class Configuration
    {
        private static readonly string _comPortFile = FileBesideAssembly("ComPort4PrineTo.txt");

        /// <summary>
        /// The serial port on which the PrineTo reader last worked; 0 when none is saved.
        /// </summary>
        public static byte ComPort4PrineTo
        {
            get { return File.Exists(_comPortFile) ? byte.Parse(File.ReadAllText(_comPortFile).Trim()) : (byte)0; }
            set { File.WriteAllText(_comPortFile, value.ToString()); }
        }

        internal static string FileBesideAssembly(string fileName)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(Configuration).Assembly.Location), fileName);
        }
    }
}

using System;
using System.IO;

namespace CYNEVIA.DeviceLink.Common
{
    /// <summary>
    /// Appends timestamped lines to a log file beside this assembly. It never writes to stdout,
    /// which the programs' callers parse.
    /// </summary>
    public static class LogHelper
    {
        private static readonly string _logFile = Configuration.FileBesideAssembly("CYNEVIA.DeviceLink.log");
        private static readonly object _lock = new object();

        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Error(Exception ex)
        {
            Write("ERROR", ex.ToString());
        }

        private static void Write(string level, string message)
        {
            lock (_lock)
            {
                File.AppendAllText(_logFile, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine));
            }
        }
    }
}

using Microsoft.Win32;
using System.Collections.Generic;

namespace CYNEVIA.DeviceLink.Common
{
    public static class ComHelper
    {
        /// <summary>
        /// Returns the numbers of the machine's serial ports, in ascending order, from the values
        /// (such as "COM3") that Windows lists under HKLM\HARDWARE\DEVICEMAP\SERIALCOMM.
        /// </summary>
        public static List<int> GetComList()
        {
            var comList = new List<int>();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM"))
            {
                if (key == null)
                    return comList;
                foreach (string name in key.GetValueNames())
                {
                    comList.Add(int.Parse(((string)key.GetValue(name)).Substring("COM".Length)));
                }
            }
            comList.Sort();
            return comList;
        }
    }
}

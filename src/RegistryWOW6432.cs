using System;
using Microsoft.Win32;

namespace InstallDBHelper
{
    /// <summary>
    /// Reads registry keys through the 64-bit or the 32-bit view, whatever the bitness of this process.
    /// </summary>
    public static class RegistryWOW6432
    {
        /// <summary>
        /// Gets a value through the 64-bit registry view.
        /// </summary>
        /// <param name="hive">Registry hive.</param>
        /// <param name="keyName">Key path below the hive.</param>
        /// <param name="valueName">Name of the value.</param>
        /// <returns>The value as a string, or null if the key or the value is missing.</returns>
        public static String GetRegKey64(RegHive hive, String keyName, String valueName)
        {
            using (RegistryKey key = OpenKey(hive, keyName, RegSAM.WOW6464Key))
            {
                var value = key == null ? null : key.GetValue(valueName);
                return value == null ? null : value.ToString();
            }
        }

        /// <summary>
        /// Checks if the key exists in the 64-bit registry view.
        /// </summary>
        public static bool HasLocalMachineRegKey64(RegHive hive, String keyName)
        {
            using (RegistryKey key = OpenKey(hive, keyName, RegSAM.WOW6464Key))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Checks if the key exists in the 32-bit registry view.
        /// </summary>
        public static bool HasLocalMachineRegKey32(RegHive hive, String keyName)
        {
            using (RegistryKey key = OpenKey(hive, keyName, RegSAM.WOW6432Key))
            {
                return key != null;
            }
        }

        private static RegistryKey OpenKey(RegHive hive, String keyName, RegSAM wowFlag)
        {
            // The WOW64 flag selects the registry view, as RegSAM describes.
            var view = wowFlag == RegSAM.WOW6464Key ? RegistryView.Registry64 : RegistryView.Registry32;
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey((RegistryHive)hive, view))
            {
                return baseKey.OpenSubKey(keyName);
            }
        }
    }
}

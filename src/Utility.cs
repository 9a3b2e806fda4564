using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace InstallDBHelper
{
    /// <summary>
    /// Logging, operating system, registry and process helpers used by SqlDataFileHelper.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Writes the message as one line to standard output.
        /// </summary>
        /// <param name="strMessage">Message to log.</param>
        public static void LogMsg(String strMessage)
        {
            Console.Out.WriteLine(strMessage);
        }

        /// <summary>
        /// Checks if the operating system is 64-bit, whatever the bitness of this process.
        /// </summary>
        /// <returns>True on a 64-bit operating system</returns>
        public static bool Is64BitOperatingSystem()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// Checks if the given key exists under HKEY_LOCAL_MACHINE.
        /// </summary>
        /// <param name="key">Key path below HKEY_LOCAL_MACHINE.</param>
        /// <returns>True if the key exists otherwise false</returns>
        public static bool HasLocalMachineRegistryKey(String key)
        {
            using (RegistryKey machineKey = Registry.LocalMachine.OpenSubKey(key))
            {
                return machineKey != null;
            }
        }

        /// <summary>
        /// Gets the folder of the running application.
        /// </summary>
        /// <returns>The application's base directory.</returns>
        public static String GetExecutingApplicationPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Starts the program and waits for it to exit.
        /// </summary>
        /// <param name="fileName">Program to start.</param>
        /// <param name="arguments">Its command line arguments.</param>
        /// <returns>True if the program exits with code 0.</returns>
        public static bool StartProcessAndWait(String fileName, String arguments)
        {
            try
            {
                using (var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                LogMsg(String.Format("Exception [{0}] while starting process [{1}]", ex.Message, fileName));
                return false;
            }
        }
    }
}

// Stand-in for the SQL Server 2008 Express setup program SQLEXPR_x64_ENU.exe. It takes
// /CONFIGURATIONFILE=<path>, reads the file's KEY="value" lines and installs no server: it creates the
// instance's folders and writes the registry keys that the real setup leaves, with the instance's sa
// password kept in its service key as SAPWD for the SQL Server stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace SqlSetup
{
    public static class Program
    {
        private const String ConfigurationFileSwitch = "/CONFIGURATIONFILE=";

        public static int Main(String[] args)
        {
            String configurationFile = null;
            // Every argument other than /CONFIGURATIONFILE= is ignored, and the last one given
            // wins. The real setup also reads switches such as /ACTION and /QS from the command
            // line.
            foreach (String arg in args)
            {
                if (arg.StartsWith(ConfigurationFileSwitch, StringComparison.OrdinalIgnoreCase))
                {
                    configurationFile = arg.Substring(ConfigurationFileSwitch.Length);
                }
            }
            if (configurationFile == null || !File.Exists(configurationFile))
            {
                Console.Error.WriteLine("Configuration file [{0}] not found", configurationFile);
                return 1;
            }

            var settings = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            foreach (String line in File.ReadAllLines(configurationFile))
            {
                String text = line.Trim();
                int equals = text.IndexOf('=');
                // Sections and comments are skipped.
                if (equals > 0 && !text.StartsWith(";") && !text.StartsWith("["))
                {
                    settings[text.Substring(0, equals).Trim()] = text.Substring(equals + 1).Trim().Trim('"');
                }
            }
            foreach (String key in new[] { "INSTANCENAME", "INSTANCEDIR", "SAPWD" })
            {
                if (!settings.ContainsKey(key))
                {
                    Console.Error.WriteLine("Configuration file [{0}] has no {1}", configurationFile, key);
                    return 1;
                }
            }

            String instanceName = settings["INSTANCENAME"];
            String sqlPath = Path.Combine(settings["INSTANCEDIR"], "MSSQL10." + instanceName, "MSSQL");
            Directory.CreateDirectory(Path.Combine(sqlPath, "Data"));
            Directory.CreateDirectory(Path.Combine(sqlPath, "Backup"));
            SetValue(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + instanceName + @"\Setup", "SQLPath", sqlPath);
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server Redist\SQLBrowser\CurrentVersion").Close();
            // The native client version is written as a fixed value and is not taken from any
            // installed client.
            SetValue(@"SOFTWARE\Microsoft\Microsoft SQL Server 2008 Redist\SQLNCLI10\1033\CurrentVersion", "Version", "10.0.1600.22");
            SetValue(@"SYSTEM\CurrentControlSet\Services\MSSQL$" + instanceName, "SAPWD", settings["SAPWD"]);
            Console.Out.WriteLine("SQL Server instance [{0}] installed in [{1}]", instanceName, sqlPath);
            return 0;
        }

        private static void SetValue(String keyName, String valueName, String value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
            {
                key.SetValue(valueName, value);
            }
        }
    }
}

using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.ServiceProcess;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Win32;

namespace InstallDBHelper
{
    /// <summary>
    /// Wraps file, registry, service and SMO calls for the installer; the file and database members
    /// are virtual so they can be overridden or stubbed without touching the disk or a server.
    /// </summary>
    public class SqlDataFileHelper
    {
        /// <summary>
        /// The instance name goes into {0}, giving for example Software\Microsoft\Microsoft SQL
        /// Server\SQLEXPRESS\Setup; the SQLPath value under that key is the instance root.
        /// </summary>
        private const String SQLServerSetupKey = @"Software\Microsoft\Microsoft SQL Server\{0}\Setup";

        /// <summary>
        /// Loops through all the files in that directory and returns the FileInfo of each file in the direcoty.
        /// </summary>
        /// <param name="strDirPath">Directory</param>
        /// <returns>File information in the directory as a list.</returns>
        public virtual FileInfo[] GetDirectoryFiles(string strDirPath)
        {
            return new DirectoryInfo(strDirPath).GetFiles();
        }

        /// <summary>
        /// Deletes the file from that path
        /// </summary>
        /// <param name="file">The File object to be deleted.</param>
        public virtual void DeleteFile(FileInfo file)
        {
            File.Delete(file.FullName);
        }

        /// <summary>
        /// Get the SQL Path from the registry. HKLM\Software\Microsoft\Microsoft SQL Server\ <InstanceName>\Setup
        /// key will get the SQL data folder and HKLM\Software\Microsoft\Microsoft SQL Server\ <InstanceName>\Setup
        /// key will get the SQL backup folder
        /// </summary>
        /// <param name="instanceName">SQL Server Instance Name.</param>
        /// <returns>Path of the SQL Data Folder.</returns>
        public virtual String GetSQLDataFolderPath(String instanceName)
        {
            try
            {
                String SQLPath = GetSQLServerInstancePath(instanceName);
                if (String.IsNullOrEmpty(SQLPath))
                {
                    Utility.LogMsg("Could not retrieve SQL Server instance path key from the registry");
                    return null;
                }
                // Any failure, including a missing key, yields null rather than an exception, so
                // callers must test for null before combining paths.
                return Path.Combine(SQLPath, "Data");
            }
            catch (Exception ex)
            {
                // Argument {2} is the instance name and {1} the formatted key, so the placeholders
                // appear out of order on purpose.
                Utility.LogMsg(String.Format("Exception [{0}] while getting SQLPath for database server instance [{2}] from local machine registry key '{1}'",
                                             ex.Message, String.Format(SQLServerSetupKey, instanceName), instanceName));
                return null;
            }
        }

        /// <summary>
        /// Get the Backup SQL Path from the registry. HKLM\Software\Microsoft\Microsoft SQL Server\ <InstanceName>\Setup
        /// key will get the SQL data folder and HKLM\Software\Microsoft\Microsoft SQL Server\ <InstanceName>\Setup 
        /// key will get the SQL backup folder
        /// </summary>
        /// <param name="instanceName">SQL Server Instance Name.</param>
        /// <returns>Path of the SQL Backup Folder.</returns>
        public virtual String GetSQLBackupFolderPath(String instanceName)
        {
            try
            {
                String SQLPath = GetSQLServerInstancePath(instanceName);
                if (String.IsNullOrEmpty(SQLPath))
                {
                    Utility.LogMsg("Could not retrieve SQL Server instance path key from the registry");
                    return null;
                }
                // Same root as the data folder, with "Backup" appended in place of "Data".
                return Path.Combine(SQLPath, "Backup");
            }
            catch (Exception ex)
            {
                Utility.LogMsg(String.Format("Exception [{0}] while getting SQLPath for database server instance [{2}] from local machine registry key '{1}'",
                                             ex.Message, String.Format(SQLServerSetupKey, instanceName), instanceName));
                return null;
            }
        }

        private static String GetSQLServerInstancePath(String instanceName)
        {
            var setupKey = String.Format(SQLServerSetupKey, instanceName);
            // On a 64-bit OS the value is read through the 64-bit view so that a 32-bit process
            // does not get redirected into Wow6432Node.
            if (Utility.Is64BitOperatingSystem())
            {
                return RegistryWOW6432.GetRegKey64(RegHive.HKEY_LOCAL_MACHINE, setupKey,
                                                "SQLPath");
            }
            // Returns an empty string, not null, when the key is missing; the callers treat both
            // the same through IsNullOrEmpty.
            return GetLocalMachineRegistryKeyStringValue(setupKey, "SQLPath", "");
        }

        /// <summary>
        /// Code to start the SQL Server instance.
        /// </summary>
        /// <param name="strInstanceName">Instance name.</param>
        public static void StartSqlServerInstance(String strInstanceName)
        {
            // Named instances run as the service MSSQL$<instance>, on the local machine.
            using (var sc = new ServiceController("MSSQL$" + strInstanceName, Environment.MachineName))
            {
                // Only a stopped or stopping service is started; a running, paused or start-pending
                // service is left alone.
                if (sc.Status.Equals(ServiceControllerStatus.Stopped) || sc.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    try
                    {
                        // Start failures are only logged, and the wait below still runs, so the method
                        // never throws and callers cannot tell whether the service came up. A stopping
                        // service is first waited for until it has stopped, since only then can it start.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 10));
                        sc.Start();
                    }
                    catch (Exception e)
                    {
                        Utility.LogMsg(String.Format("Exception [{0}] while starting SQL service controller", e.Message));
                    }
                    try
                    {
                        // Waits at most 10 seconds; a timeout is logged and swallowed.
                        sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));
                    }
                    catch (Exception e)
                    {
                        Utility.LogMsg(String.Format("Exception [{0}] while waiting for SQL service controller to start", e.Message));                    
                    }
                }
            }
        }

        /// <summary>
        /// Moves the file from one location to another.
        /// </summary>
        /// <param name="strSourceName">Source location of file.</param>
        /// <param name="strTargetName">Target location of file.</param>
        public virtual void MoveFile(String strSourceName, String strTargetName)
        {
            File.Move(strSourceName, strTargetName);
        }

        /// <summary>
        /// Checks if the file exists or not.
        /// </summary>
        /// <param name="filePath">Full path of the file.</param>
        /// <returns>True or false depending on whether the file exists or not</returns>
        public virtual bool FileExists(String filePath)
        {
            return File.Exists(filePath);
        }

        /// <summary>
        /// Checks if the given directory exists or not.
        /// </summary> 
        /// <param name="directory">Directory path</param>
        /// <returns>True if the directory exists otherwise false</returns>
        public virtual bool DirectoryExists(String directory)
        {
            return Directory.Exists(directory);
        }

        /// <summary>
        /// Creates the directory if doesn't exists
        /// </summary>
        /// <param name="directory">Directory path</param>
        /// <returns>True if the directory exists after this call, otherwise false</returns>
        public virtual bool CreateDirectoryIfDoesntExist(String directory)
        {
            if (DirectoryExists(directory))
            {
                return true;
            }
            CreateDirectory(directory);
            // Checks again after creating, so the result reflects the real outcome and does not
            // assume success.
            return DirectoryExists(directory);
        }

        /// <summary>
        /// Created the directory
        /// </summary>
        /// <param name="directory">Directory path</param>
        public virtual void CreateDirectory(String directory)
        {
            Directory.CreateDirectory(directory);
        }

        private static String BuildConnectionString(String strInstanceName)
        {
            // Uses Windows authentication against master on the local named instance.
            return "server=(local)\\" + strInstanceName + ";Database=Master;Trusted_Connection=yes;";
        }

        private static String BuildServerConnectionString(String serverName)
        {
            // Logs in as sa with SQL authentication; AttachDatabase masks the password before
            // logging this string.
            return String.Format("Data Source=localhost\\{0};" +
                                 "Initial Catalog=Master;" +
                                 "Persist Security Info=True;" +
                                 "User ID=sa;Password=<SA_PASSWORD>", serverName);
        }

        /// <summary>
        /// Attaches the given MDF and LDF file to the given database name using the given connection strig
        /// </summary>
        /// <param name="strMdfFileSpec">Mdf file path for the database</param>
        /// <param name="strDatabaseName">Name of the database instance</param>
        /// <param name="strInstanceName">Name of the SQL server instance on which it has to be attached to</param>
        /// <returns>True of database was successfully attached otherwise false</returns>
        public virtual bool AttachDatabase(String strMdfFileSpec, String strDatabaseName, string strInstanceName)
        {
            Utility.LogMsg(String.Format("Attaching MDF file [{0}] to Server Instance [{1}] with Database Name [{2}]", 
                                         strMdfFileSpec, strInstanceName, strDatabaseName));
            var strConnectionString = BuildServerConnectionString(strInstanceName);
            // A copy of the builder with the password replaced, so the secret never reaches the
            // log.
            var logBuilder = new SqlConnectionStringBuilder(strConnectionString) { Password = "*****" };
            Utility.LogMsg(String.Format("Using Connection String [{0}]", logBuilder.ConnectionString));
            using (var myConnection = new SqlConnection(strConnectionString))
            {
                var myServerConnection = new ServerConnection(myConnection);
                var server = new Server(myServerConnection);
                try
                {
                    var fileCollection = new StringCollection { strMdfFileSpec };
                    // RebuildLog lets the attach go ahead with only the MDF, creating a new log
                    // file if no matching LDF is found.
                    server.AttachDatabase(strDatabaseName, fileCollection, AttachOptions.RebuildLog);
                    Utility.LogMsg("MDF file successfully attached to database");
                    Utility.LogMsg("Adding Current user as Admin");
                    var loginName = Environment.UserDomainName + "\\" + Environment.UserName;
                    // Any exception here, even after a successful attach, makes the method return
                    // false while the database stays attached.
                    AddUser(server, loginName, strDatabaseName, new[] { "sysadmin" }, new[] { "db_owner" });
                    Utility.LogMsg("Current user successfully added");
                    return true;
                }
                catch (Exception err)
                {
                    Utility.LogMsg(String.Format("Database {0} failed to attach to Sql Server Instance with error {1}", strDatabaseName, err.Message));
                    return false;
                }
                finally
                {
                    // Runs on both the success and failure paths; the using block then disposes
                    // the underlying connection.
                    myServerConnection.Disconnect();
                }
            }
        }


        /// <summary>
        /// Adds User to the datavase
        /// </summary>
        /// <param name="server"></param>
        /// <param name="strLoginName"></param>
        /// <param name="strDatabaseName"></param>
        /// <param name="loginRoles"></param>
        /// <param name="userRoles"></param>
        public virtual void AddUser(Server server, String strLoginName, String strDatabaseName, String[] loginRoles, String[] userRoles)
        {
            //add the login to the SQL server
            var login = GetLogin(strLoginName, server);
            // An existing login is reused; its default database and type are left unchanged.
            if (login == null)
            {
                login = new Login(server, strLoginName)
                            {
                                DefaultDatabase = strDatabaseName,
                                DenyWindowsLogin = false,
                                LoginType = LoginType.WindowsUser
                            };
                login.Create();
            }

            //add the user to some server roles
            foreach (ServerRole role in server.Roles)
            {
                foreach (String roleName in loginRoles)
                {
                    // Role names are compared case-sensitively, so the names passed in must match
                    // SQL Server's spelling exactly, for example "sysadmin".
                    if (role.Name.Equals(roleName))
                    {
                        role.AddMember(login.Name);
                    }
                }
            }

            //add the user to the database
            Database lausDatabase = GetDatabase(strDatabaseName, server);
            // Refreshes the cached user collection so that a user created since the last load is
            // found and not created a second time.
            lausDatabase.Users.Refresh(true);

            User lausUser = null;
            foreach (User user in lausDatabase.Users)
            {
                // Matches on the mapped login and not the user name, because an existing user can
                // carry another name.
                if (login.Name.Equals(user.Login))
                {
                    lausUser = user;
                    break;
                }
            }
            // A new user is created with the same name as the login.
            if (lausUser == null)
            {
                lausUser = new User(lausDatabase, login.Name);
                lausUser.Login = login.Name;
                lausUser.Create();
            }

            //grant connect privileges to the database for the login
            var perms = new DatabasePermissionSet
                            {
                                Connect = true,
                                Alter = true,
                                Select = true,
                                Insert = true,
                                Delete = true,
                                Execute = true,
                                BackupDatabase = true,
                                Authenticate = true,
                                Control = true,
                                CreateProcedure = true,
                                Update = true
                            };
            // These rights are granted explicitly on top of the db_owner membership given below.
            lausDatabase.Grant(perms, login.Name);

            //add the user to the database roles
            foreach (DatabaseRole role in lausDatabase.Roles)
            {
                foreach (String roleName in userRoles)
                {
                    if (role.Name.Equals(roleName))
                    {
                        role.AddMember(lausUser.Name);
                    }
                }
            }
        }

        private static Database GetDatabase(string databaseName, Server server)
        {
            foreach (Database database in server.Databases)
            {
                if (database.Name.Equals(databaseName))
                {
                    return database;
                }
            }

            // Throws instead of returning null, so AddUser fails with this message, which
            // AttachDatabase catches and logs.
            throw new ApplicationException(String.Format("Could not find database [ {0} ] on server", databaseName));
        }

        private static Login GetLogin(String strLoginName, Server server)
        {
            if (strLoginName == null) throw new ArgumentNullException("strLoginName");
            foreach (Login login in server.Logins)
            {
                // Windows login names are compared without regard to case, unlike the role names
                // in AddUser.
                if (strLoginName.Equals(login.Name, StringComparison.CurrentCultureIgnoreCase))
                {
                    return login;
                }
            }
            return null;
        }

        /// <summary>
        /// Verifies if the given database name is already installed or not, uses the sysDatabases system table 
        /// to do this
        /// </summary>
        /// <param name="strDatabaseName">Name of the database to check for.</param>
        /// <param name="strInstanceName">Name of the SQL server instance to look in to.</param>
        /// <returns></returns>
        public virtual bool IsDatabaseInstalled(String strDatabaseName, String strInstanceName)
        {
            String strCommandText = "SELECT name FROM sysDatabases WHERE name=@name";
            return GetAnyRowsReturned(strInstanceName, strCommandText, strDatabaseName);
        }

        private static bool GetAnyRowsReturned(String strInstanceName, String strCommandText, String strNameParameter)
        {
            String strConnectionString = BuildConnectionString(strInstanceName);
            // The connection is closed by hand on both paths rather than in a using block; the
            // command and reader are never disposed.
            var sqlConn1 = new SqlConnection(strConnectionString);

            try
            {
                sqlConn1.Open();
                SqlCommand sqlCmd1 = sqlConn1.CreateCommand();
                sqlCmd1.CommandType = CommandType.Text;
                sqlCmd1.CommandText = strCommandText;
                // A null name becomes DBNull, and since name=NULL is never true, the result is
                // then false.
                sqlCmd1.Parameters.AddWithValue("@name", (object)strNameParameter ?? DBNull.Value);
                SqlDataReader dr1 = sqlCmd1.ExecuteReader();
                // True as soon as one row is found; any error, such as an unreachable instance,
                // also returns false.
                var blnReturn = dr1.Read();
                sqlConn1.Close();
                return blnReturn;
            }
            catch (Exception ex)
            {
                sqlConn1.Close();
                Console.Out.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks if SQL Server 2008 is installed or not.
        /// </summary>
        /// <returns>True if installed otherwise false</returns>
        public static bool IsSqlServer2008Installed()
        {
            if (Utility.Is64BitOperatingSystem())
            {
                // Just look for SQLBrowser presence since SQLClient is deprecated and may not exist.
                if (!RegistryWOW6432.HasLocalMachineRegKey64(RegHive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Microsoft SQL Server Redist\SQLBrowser\CurrentVersion") &&
                    !RegistryWOW6432.HasLocalMachineRegKey32(RegHive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Microsoft SQL Server Redist\SQLBrowser\CurrentVersion"))
                {
                    return false;
                }
                // Check if SQL2008 driver is installed
                var nativeClientVersion = RegistryWOW6432.GetRegKey64(RegHive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Microsoft SQL Server 2008 Redist\SQLNCLI10\1033\CurrentVersion",
                                                                                       "Version");
                if (String.IsNullOrEmpty(nativeClientVersion))
                {
                    return false;
                }
                // Only a native client version starting with "10" counts, for example
                // "10.0.1600.22".
                return nativeClientVersion.StartsWith("10");
            }
            else
            {
                if (!Utility.HasLocalMachineRegistryKey(@"SOFTWARE\Microsoft\Microsoft SQL Server Redist\SQLBrowser\CurrentVersion"))
                {
                    return false;
                }
                // Falls back to "" when the value is missing, so StartsWith is never called on
                // null.
                return GetLocalMachineRegistryKeyStringValue(@"SOFTWARE\Microsoft\Microsoft SQL Server 2008 Redist\SQLNCLI10\1033\CurrentVersion",
                                                    "Version", "").StartsWith("10");
            }
        }

        /// <summary>
        /// Checks if the given SQL server instance exists or not
        /// </summary>
        /// <param name="serverInstance">The instance name to check for</param>
        /// <returns>True if the instance exists otherwise false</returns>
        public static bool IsServerInstanceInstalled(String serverInstance)
        {
            var path = String.Format(@"SOFTWARE\Microsoft\Microsoft SQL Server\{0}\Setup", serverInstance);
            if (Utility.Is64BitOperatingSystem())
            {
                // Reports the instance as present if its Setup key exists in either the 64-bit or
                // the 32-bit view.
                if (!RegistryWOW6432.HasLocalMachineRegKey64(RegHive.HKEY_LOCAL_MACHINE,path) && 
                    !RegistryWOW6432.HasLocalMachineRegKey32(RegHive.HKEY_LOCAL_MACHINE,path))
                {
                    return false;
                }
                return true;
            }
            return Utility.HasLocalMachineRegistryKey(path);
        }

        /// <summary>
        /// Get's the name for the SQl express installation binary.
        /// </summary>
        /// <returns>The binary that will install sql express on this machine.</returns>
        private static String GetSQLInstallationExe()
        {
            // Setup binaries by bitness; they are expected next to the running application.
            return Utility.Is64BitOperatingSystem() ? "SQLEXPR_x64_ENU.exe" : "SQLEXPR32_x86_ENU.exe";
        }

        /// <summary>
        /// Executes the SQL installation process.
        /// </summary>
        /// <param name="configurationFilePath">The configuration file to use for installing the binary.</param>
        /// <returns>True if the process succeeds.</returns>
        public bool InstallSQLServer2008ServerInstance(String configurationFilePath)
        {
            var executingApplicationPath = Utility.GetExecutingApplicationPath();
            var installationExecutionName = GetSQLInstallationExe();
            var binaryLocation = Path.Combine(executingApplicationPath, installationExecutionName);
            // The path is quoted so that a configuration file path containing spaces arrives as a
            // single argument.
            var commandline = String.Format(@"/CONFIGURATIONFILE=""{0}""", configurationFilePath);
            // Blocks until the setup process exits; the result comes from StartProcessAndWait.
            return Utility.StartProcessAndWait(binaryLocation, commandline);
        }

        private static String GetLocalMachineRegistryKeyStringValue(String key, String value,
                                                             String defaultValue)
        {
            using (RegistryKey machineKey = Registry.LocalMachine.OpenSubKey(key))
            {
                if (machineKey == null) return defaultValue;
                return (String) machineKey.GetValue(value, defaultValue);
            }
        }

        public static void ChangeSQLPassword(String serverInstance, String oldPassword, String newPassword)
        {
            // Use new password if old password has been changed.
            String serverName = String.Format(@"localhost\{0}", serverInstance);
            try
            {
                var connection = new ServerConnection(serverName, "sa", oldPassword);
                connection.Connect();
                try
                {
                    connection.ChangePassword(newPassword);
                }
                finally
                {
                    connection.Disconnect();
                }
            }
            catch (Exception e)
            {
                var connection = new ServerConnection(serverName, "sa", newPassword);
                // Connect throws if the new password is also rejected, and that exception replaces
                // the original one.
                connection.Connect();
                if (!connection.IsOpen)
                {
                    throw new Exception(String.Format("Failed to Upgrade SQL Server password. Error [{0}]",
                                                      e.Message));
                }
                connection.Disconnect();
            }
        }
    }
}

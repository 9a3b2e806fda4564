/*
 * Tests SqlDataFileHelper end to end against the registry, services and SMO objects, each test on
 * its own instance name. Install writes a configuration file with INSTANCENAME, INSTANCEDIR and
 * SAPWD into a fresh temporary folder and passes it to InstallSQLServer2008ServerInstance. Attach
 * then starts the instance, writes a dummy MDF into its data folder and attaches it while
 * capturing the console output. Because the registry and the service state outlive a single test,
 * the distinct names keep the tests from seeing each other's instances.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.ServiceProcess;
using InstallDBHelper;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.Win32;
using Xunit;

// The registry and the console are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallDBHelper.Tests
{
    public class SqlDataFileHelperTests
    {
        /// <summary>
        /// This is the sa password of every instance except IDBH_Password. Attach connects with it,
        /// and the output of AttachDatabase must never contain it.
        /// </summary>
        private const String LibraryPassword = "<SA_PASSWORD>";
        private static readonly String CurrentLogin = Environment.UserDomainName + "\\" + Environment.UserName;
        private readonly SqlDataFileHelper helper = new SqlDataFileHelper();

        [Fact]
        public void FilesAreCreatedMovedListedAndDeleted()
        {
            // The folder does not exist yet, so CreateDirectoryIfDoesntExist has to create it.
            String folder = Path.Combine(TempFolder(), "new folder");
            Assert.True(helper.CreateDirectoryIfDoesntExist(folder));
            Assert.True(helper.DirectoryExists(folder));
            String source = Path.Combine(folder, "a.mdf");
            File.WriteAllText(source, "mdf");
            helper.MoveFile(source, Path.Combine(folder, "b.mdf"));
            Assert.False(helper.FileExists(source));
            // Assert.Single checks that the move left exactly one file, and that it has the new
            // name.
            FileInfo file = Assert.Single(helper.GetDirectoryFiles(folder));
            Assert.Equal("b.mdf", file.Name);
            helper.DeleteFile(file);
            Assert.Empty(helper.GetDirectoryFiles(folder));
        }

        [Fact]
        public void SetupInstallsTheInstanceAndFailsWithoutConfigurationFile()
        {
            Assert.True(Install("IDBH_Setup", LibraryPassword));
            Assert.True(SqlDataFileHelper.IsServerInstanceInstalled("IDBH_Setup"));
            // A configuration file that does not exist makes the install return false rather than
            // throw.
            Assert.False(helper.InstallSQLServer2008ServerInstance(Path.Combine(TempFolder(), "missing.ini")));
        }

        [Fact]
        public void DataAndBackupFoldersComeFromTheRegistry()
        {
            Assert.True(Install("IDBH_Folders", LibraryPassword));
            String data = helper.GetSQLDataFolderPath("IDBH_Folders");
            // The data folder follows the INSTANCEDIR\MSSQL10.<instance>\MSSQL\Data layout, and
            // the backup folder is its sibling named Backup.
            Assert.EndsWith(Path.Combine("MSSQL10.IDBH_Folders", "MSSQL", "Data"), data);
            Assert.True(Directory.Exists(data));
            Assert.Equal(Path.Combine(Path.GetDirectoryName(data), "Backup"), helper.GetSQLBackupFolderPath("IDBH_Folders"));
        }

        [Fact]
        public void UnknownInstanceIsNotInstalledAndHasNoFolders()
        {
            // No Install ran for this name, so nothing is registered for it and both folder
            // lookups give null.
            Assert.False(SqlDataFileHelper.IsServerInstanceInstalled("IDBH_Unknown"));
            Assert.Null(helper.GetSQLDataFolderPath("IDBH_Unknown"));
            Assert.Null(helper.GetSQLBackupFolderPath("IDBH_Unknown"));
        }

        [Fact]
        public void SqlServer2008NeedsNativeClientVersion10()
        {
            Assert.True(Install("IDBH_Version", LibraryPassword));
            Assert.True(SqlDataFileHelper.IsSqlServer2008Installed());
            // The native client key is shared by all instances: its value is put back.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server 2008 Redist\SQLNCLI10\1033\CurrentVersion", true))
            {
                Object version = key.GetValue("Version");
                try
                {
                    // Once the version differs from the one Install wrote, the check must report
                    // false.
                    key.SetValue("Version", "11.0.2100.60");
                    Assert.False(SqlDataFileHelper.IsSqlServer2008Installed());
                }
                finally
                {
                    key.SetValue("Version", version);
                }
            }
        }

        [Fact]
        public void StartSqlServerInstanceStartsTheStoppedService()
        {
            Assert.True(Install("IDBH_Start", LibraryPassword));
            // MSSQL$ followed by the instance name is the service that StartSqlServerInstance is
            // expected to start.
            var service = new ServiceController("MSSQL$IDBH_Start", Environment.MachineName);
            // Install leaves the service stopped, so only the call below can make it Running.
            Assert.Equal(ServiceControllerStatus.Stopped, service.Status);
            SqlDataFileHelper.StartSqlServerInstance("IDBH_Start");
            Assert.Equal(ServiceControllerStatus.Running, service.Status);
        }

        [Fact]
        public void AttachDatabaseAttachesTheMdfAndMakesTheCurrentUserAdmin()
        {
            String log = null;
            Server server = Attach("IDBH_Attach", "Sales", ref log);
            Assert.Equal("Sales", Assert.Single(server.Databases).Name);
            // Attaching must also add the current login to sysadmin and to db_owner of the new
            // database.
            Assert.True(RoleMembers(server, "sysadmin").Contains(CurrentLogin));
            Assert.True(server.Databases[0].Roles.Find(role => role.Name == "db_owner").EnumMembers().Contains(CurrentLogin));
            // The connection string in the output must show the password masked and never in clear
            // text.
            Assert.Contains("Password=*****", log);
            Assert.DoesNotContain(LibraryPassword, log);
        }

        [Fact]
        public void AttachDatabaseFailsWhileStoppedOrWithoutMdf()
        {
            Assert.True(Install("IDBH_AttachFails", LibraryPassword));
            String mdf = Path.Combine(helper.GetSQLDataFolderPath("IDBH_AttachFails"), "Sales.mdf");
            File.WriteAllText(mdf, "mdf");
            // The instance is installed but not started, so attaching fails.
            Assert.False(helper.AttachDatabase(mdf, "Sales", "IDBH_AttachFails"));
            SqlDataFileHelper.StartSqlServerInstance("IDBH_AttachFails");
            // Even with the service running, a missing file fails, and only the existing MDF
            // attaches.
            Assert.False(helper.AttachDatabase(mdf + ".missing", "Sales", "IDBH_AttachFails"));
            Assert.True(helper.AttachDatabase(mdf, "Sales", "IDBH_AttachFails"));
        }

        [Fact]
        public void AddUserReusesLoginAndUserAndMatchesRoleNamesByCase()
        {
            String log = null;
            Server server = Attach("IDBH_AddUser", "Sales", ref log);
            // Upper-casing the login checks that the login and user made by the attach are matched
            // regardless of case, so no second login or user is created.
            helper.AddUser(server, CurrentLogin.ToUpperInvariant(), "Sales", new[] { "sysadmin" }, new[] { "db_owner" });
            Assert.Single(server.Logins);
            Assert.Single(server.Databases[0].Users);
            Assert.Single(RoleMembers(server, "sysadmin"));

            // Role names are matched by exact case: SysAdmin matches no server role, so the reader
            // is not made a sysadmin, while db_datareader matches.
            helper.AddUser(server, @"DOMAIN\reader", "Sales", new[] { "SysAdmin" }, new[] { "db_datareader" });
            Assert.False(RoleMembers(server, "sysadmin").Contains(@"DOMAIN\reader"));
            Assert.True(server.Databases[0].Roles.Find(role => role.Name == "db_datareader").EnumMembers().Contains(@"DOMAIN\reader"));
        }

        [Fact]
        public void IsDatabaseInstalledIsFalseForAnUnreachableInstance()
        {
            // No instance has this name, so the check must return false instead of throwing.
            Assert.False(helper.IsDatabaseInstalled("master", "IDBH_Unreachable"));
        }

        [Fact]
        public void ChangeSQLPasswordChangesItOnceAndThrowsForTwoWrongPasswords()
        {
            // This instance uses the password old instead of LibraryPassword.
            Assert.True(Install("IDBH_Password", "old"));
            SqlDataFileHelper.StartSqlServerInstance("IDBH_Password");
            SqlDataFileHelper.ChangeSQLPassword("IDBH_Password", "old", "new");
            var connection = new ServerConnection(@"localhost\IDBH_Password", "sa", "new");
            connection.Connect();
            Assert.True(connection.IsOpen);
            // Here old is now wrong but new is right, and the call must still succeed. In the next
            // call both old and other are wrong, and it must throw.
            SqlDataFileHelper.ChangeSQLPassword("IDBH_Password", "old", "new");
            Assert.ThrowsAny<Exception>(() => SqlDataFileHelper.ChangeSQLPassword("IDBH_Password", "old", "other"));
        }

        private bool Install(String instance, String password)
        {
            String folder = TempFolder();
            String configurationFile = Path.Combine(folder, "Configuration File.ini");
            // The section header, the semicolon comment and the quotes check that the
            // configuration parser skips or strips them.
            File.WriteAllLines(configurationFile, new[]
            {
                "[OPTIONS]", "; the instance", "INSTANCENAME=\"" + instance + "\"",
                "INSTANCEDIR=\"" + folder + "\"", "SAPWD=\"" + password + "\""
            });
            return helper.InstallSQLServer2008ServerInstance(configurationFile);
        }

        /// <summary>
        /// Asserts each step of install, start, MDF creation and attach, then returns a Server for
        /// the instance connected as sa with LibraryPassword.
        /// </summary>
        private Server Attach(String instance, String databaseName, ref String log)
        {
            Assert.True(Install(instance, LibraryPassword));
            SqlDataFileHelper.StartSqlServerInstance(instance);
            String mdf = Path.Combine(helper.GetSQLDataFolderPath(instance), databaseName + ".mdf");
            File.WriteAllText(mdf, "mdf");
            TextWriter console = Console.Out;
            var writer = new StringWriter();
            // The console is redirected so that the helper's output can be checked, and the
            // finally restores it even when the attach assertion fails.
            Console.SetOut(writer);
            try
            {
                Assert.True(helper.AttachDatabase(mdf, databaseName, instance));
            }
            finally
            {
                Console.SetOut(console);
            }
            log = writer.ToString();
            // This Server is new but on the same instance, so it sees the databases, logins and
            // role members the helper created.
            return new Server(new ServerConnection(@"localhost\" + instance, "sa", LibraryPassword));
        }

        private static StringCollection RoleMembers(Server server, String roleName)
        {
            // Throws NullReferenceException if no role has exactly this name, because Find then
            // returns null.
            return server.Roles.Find(role => role.Name == roleName).EnumMemberNames();
        }

        private static String TempFolder()
        {
            // A random name for each call keeps the files and instance folders of different tests
            // and runs apart.
            String folder = Path.Combine(Path.GetTempPath(), "InstallDBHelper.Tests", Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}

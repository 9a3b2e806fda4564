// Stand-in for SQL Server Management Objects (SMO) and the server behind them, with the members that
// InstallDBHelper calls. No server runs here: databases, logins and roles are kept in memory, one set
// per instance for the process, and every change is checked as the server would check it.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    public enum AttachOptions
    {
        RebuildLog = 2
    }

    public enum LoginType
    {
        WindowsUser = 0
    }

    public class Server
    {
        private static readonly Dictionary<String, Server> Instances = new Dictionary<String, Server>(StringComparer.OrdinalIgnoreCase);

        private static readonly String[] FixedServerRoles =
            { "sysadmin", "serveradmin", "securityadmin", "processadmin", "setupadmin", "bulkadmin", "diskadmin", "dbcreator" };

        private readonly ServerConnection connection;
        private readonly List<Database> databases = new List<Database>();
        private readonly List<Login> logins = new List<Login>();
        private readonly List<ServerRole> roles = new List<ServerRole>();

        public Server(ServerConnection serverConnection)
        {
            connection = serverConnection;
            Server instance;
            if (!Instances.TryGetValue(connection.InstanceName, out instance))
            {
                foreach (String role in FixedServerRoles)
                {
                    roles.Add(new ServerRole(role, logins));
                }
                Instances.Add(connection.InstanceName, instance = this);
            }
            databases = instance.databases;
            logins = instance.logins;
            roles = instance.roles;
        }

        public List<Database> Databases
        {
            get { return Connected(databases); }
        }

        public List<Login> Logins
        {
            get { return Connected(logins); }
        }

        public List<ServerRole> Roles
        {
            get { return Connected(roles); }
        }

        /// <summary>
        /// The attachOptions argument is ignored, and the files are only checked to exist. SMO has
        /// the server open them as database files.
        /// </summary>
        public void AttachDatabase(String name, StringCollection files, AttachOptions attachOptions)
        {
            if (Databases.Exists(database => database.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(String.Format("Database '{0}' already exists.", name));
            }
            foreach (String file in files)
            {
                if (!File.Exists(file))
                {
                    throw new FileNotFoundException(String.Format("Unable to open the physical file \"{0}\".", file), file);
                }
            }
            databases.Add(new Database(name));
        }

        private T Connected<T>(T collection)
        {
            if (!connection.IsOpen)
            {
                connection.Connect();
            }
            return collection;
        }
    }

    public class Login
    {
        private readonly Server server;

        public Login(Server server, String name)
        {
            this.server = server;
            Name = name;
        }

        public String Name { get; private set; }

        public String DefaultDatabase { get; set; }

        public bool DenyWindowsLogin { get; set; }

        public LoginType LoginType { get; set; }

        /// <summary>
        /// DefaultDatabase, DenyWindowsLogin and LoginType are stored but never checked, and the
        /// name is not looked up in Windows. SMO sends all of these to the server, which rejects an
        /// unknown Windows account.
        /// </summary>
        public void Create()
        {
            if (server.Logins.Exists(login => login.Name.Equals(Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(String.Format("The server principal '{0}' already exists.", Name));
            }
            server.Logins.Add(this);
        }
    }

    public class ServerRole
    {
        private readonly List<Login> logins;
        private readonly StringCollection members = new StringCollection();

        internal ServerRole(String name, List<Login> logins)
        {
            Name = name;
            this.logins = logins;
        }

        public String Name { get; private set; }

        public void AddMember(String loginName)
        {
            Login login = logins.Find(known => known.Name.Equals(loginName, StringComparison.OrdinalIgnoreCase));
            if (login == null)
            {
                throw new InvalidOperationException(String.Format("'{0}' is not a valid login.", loginName));
            }
            if (!members.Contains(login.Name))
            {
                members.Add(login.Name);
            }
        }

        public StringCollection EnumMemberNames()
        {
            return members;
        }
    }

    public class Database
    {
        private static readonly String[] FixedDatabaseRoles =
            { "db_owner", "db_accessadmin", "db_securityadmin", "db_ddladmin", "db_backupoperator",
              "db_datareader", "db_datawriter", "db_denydatareader", "db_denydatawriter" };

        internal Database(String name)
        {
            Name = name;
            Users = new UserCollection();
            Roles = new List<DatabaseRole>();
            foreach (String role in FixedDatabaseRoles)
            {
                Roles.Add(new DatabaseRole(role, Users));
            }
        }

        public String Name { get; private set; }

        public UserCollection Users { get; private set; }

        public List<DatabaseRole> Roles { get; private set; }

        /// <summary>
        /// Only checks that the grantee is a user of this database. The permission set is ignored
        /// and nothing is recorded, whereas SMO grants the permissions on the server.
        /// </summary>
        public void Grant(DatabasePermissionSet permission, String granteeName)
        {
            if (!Users.Exists(user => user.Name.Equals(granteeName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(String.Format("Cannot find the user '{0}' in database '{1}'.", granteeName, Name));
            }
        }
    }

    public class UserCollection : List<User>
    {
        public void Refresh(bool refreshAllProperties)
        {
            // The users are kept in this list as they are created, so it is always up to date.
        }
    }

    public class User
    {
        private readonly Database database;

        public User(Database database, String name)
        {
            this.database = database;
            Name = name;
        }

        public String Name { get; private set; }

        public String Login { get; set; }

        public void Create()
        {
            if (database.Users.Exists(user => user.Name.Equals(Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(String.Format("User '{0}' already exists in database '{1}'.", Name, database.Name));
            }
            database.Users.Add(this);
        }
    }

    public class DatabaseRole
    {
        private readonly UserCollection users;
        private readonly StringCollection members = new StringCollection();

        internal DatabaseRole(String name, UserCollection users)
        {
            Name = name;
            this.users = users;
        }

        public String Name { get; private set; }

        public void AddMember(String userName)
        {
            User user = users.Find(known => known.Name.Equals(userName, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                throw new InvalidOperationException(String.Format("User '{0}' does not exist in the database.", userName));
            }
            if (!members.Contains(user.Name))
            {
                members.Add(user.Name);
            }
        }

        public StringCollection EnumMembers()
        {
            return members;
        }
    }

    public class DatabasePermissionSet
    {
        public bool Connect { get; set; }
        public bool Alter { get; set; }
        public bool Select { get; set; }
        public bool Insert { get; set; }
        public bool Delete { get; set; }
        public bool Execute { get; set; }
        public bool BackupDatabase { get; set; }
        public bool Authenticate { get; set; }
        public bool Control { get; set; }
        public bool CreateProcedure { get; set; }
        public bool Update { get; set; }
    }
}

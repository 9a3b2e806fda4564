// Stand-in for SQL Server's management connection (SMO's ServerConnection). No server runs here: the
// instance is the one that the setup stand-in registered, and a connection opens only while its service
// MSSQL$<instance> runs and the login is sa with the password kept in that service's key as SAPWD.
using System;
using System.Data.SqlClient;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        private readonly String serverName;
        private readonly String login;
        private readonly String password;

        /// <summary>
        /// Only the data source, user ID and password are read from the connection string, and the
        /// SqlConnection is not kept. SMO's ServerConnection wraps that SqlConnection and uses it.
        /// </summary>
        public ServerConnection(SqlConnection sqlConnection)
            : this(sqlConnection.DataSource, new SqlConnectionStringBuilder(sqlConnection.ConnectionString))
        {
        }

        private ServerConnection(String serverName, SqlConnectionStringBuilder builder)
            : this(serverName, builder.UserID, builder.Password)
        {
        }

        public ServerConnection(String serverInstance, String userName, String password)
        {
            serverName = serverInstance;
            login = userName;
            this.password = password;
        }

        public bool IsOpen { get; private set; }

        internal String InstanceName
        {
            get { return serverName.Substring(serverName.IndexOf('\\') + 1); }
        }

        private String ServiceName
        {
            get { return "MSSQL$" + InstanceName; }
        }

        public void Connect()
        {
            if (new ServiceController(ServiceName, Environment.MachineName).Status != ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException(String.Format("Failed to connect to server {0}: service {1} is not running.", serverName, ServiceName));
            }
            using (RegistryKey key = OpenServiceKey(false))
            {
                if (!"sa".Equals(login, StringComparison.OrdinalIgnoreCase) || !Equals(key.GetValue("SAPWD"), password))
                {
                    throw new InvalidOperationException(String.Format("Login failed for user '{0}'.", login));
                }
            }
            IsOpen = true;
        }

        public void ChangePassword(String newPassword)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("The connection is not open.");
            }
            using (RegistryKey key = OpenServiceKey(true))
            {
                key.SetValue("SAPWD", newPassword);
            }
        }

        /// <summary>
        /// Only clears the flag, because no connection is held. SMO closes its underlying
        /// connection here.
        /// </summary>
        public void Disconnect()
        {
            IsOpen = false;
        }

        private RegistryKey OpenServiceKey(bool writable)
        {
            return Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName, writable);
        }
    }
}

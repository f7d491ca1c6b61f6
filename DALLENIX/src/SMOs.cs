/*
 * Exposes SQL Server administration to COM clients through one late-bound dispatch interface. It
 * connects to one instance, reads its version and edition, manages its Windows services, logins
 * and database users, and restores and configures a publishing database. Connect must run first:
 * members that touch the connected server go through CheckConnectivity, directly or via
 * VerifyDatabase, and throw while the shared srv field is null. Most writes go through
 * ExecuteQuery, which sends T-SQL to SMO, or, for major version 9 servers, to the second SQLDMO
 * connection that Connect opens alongside. Disconnect clears both connections so Connect can run
 * again.
 */
using System;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Wmi;
using System.Collections.Generic;
using System.Linq;
using SQLDMO;
using System.Data;
using System.Runtime.InteropServices;
using System.Threading;

using Microsoft.Win32; // for registry

namespace DALLENIX
{
    /// <summary>
    /// ClassInterfaceType.None exposes no generated class interface, so COM clients see only the
    /// members declared on _SMO, and the ProgId lets scripts create the object by name.
    /// </summary>
    [ProgId("DALLENIX.Manager")]
    [Guid("C7DE1490-3971-4A5B-B195-8CFCC62E2EA7")]
    [ClassInterface(ClassInterfaceType.None)]
    public class SMO : _SMO
    {
        /// <summary>
        /// Null means not connected, and every connectivity check tests this field.
        /// </summary>
        private Microsoft.SqlServer.Management.Smo.Server srv;
        /// <summary>
        /// Set only for servers reporting major version 9. ExecuteQuery picks this connection
        /// whenever srv reports that version, so the two fields must be set and cleared together.
        /// </summary>
        private SQLDMO.SQLServer2 srv2 = null;
        /// <summary>
        /// Message thrown by CheckConnectivity whenever srv is null.
        /// </summary>
        private string disconnectedString = "Disconnected.";

        /// <summary>
        /// COM activation through the ProgId needs a public parameterless constructor.
        /// </summary>
        public SMO() { }

        /// <summary>
        /// Not declared on _SMO, so only .NET callers can reach it. It returns null while
        /// disconnected.
        /// </summary>
        public Microsoft.SqlServer.Management.Smo.Server SqlServer
        {
            get { return srv; }
        }

        private void CheckConnectivity()
        {
            if (srv == null)
                throw new Exception(disconnectedString);
        }

        /// <summary>
        /// Also enforces connectivity, because DatabaseExists calls CheckConnectivity before
        /// looking the name up.
        /// </summary>
        private void VerifyDatabase(string name)
        {
            if (!DatabaseExists(ClearInput(name)))
                throw new Exception(String.Format("Database {0} is not found", ClearInput(name)));
        }

        /// <summary>
        /// Every name and value passes through here before it reaches SMO or SQL text, so "db\0x"
        /// is treated as "dbx". A null argument throws NullReferenceException from Replace.
        /// </summary>
        private static string ClearInput(string name)
        {
            // remove all inline null characters
            return name.Replace("\0", "");
        }

        /// <summary>
        /// Produces a bracket-delimited identifier and doubles closing brackets, so "a]b" becomes
        /// "[a]]b]".
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + ClearInput(name).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Only doubles single quotes; the caller supplies the surrounding quotes, so "O'Neil" is
        /// embedded as 'O''Neil'.
        /// </summary>
        private static string QuoteString(string value)
        {
            return ClearInput(value).Replace("'", "''");
        }

        /// <summary>
        /// Throws while connected, so a caller must Disconnect before connecting to another
        /// instance.
        /// </summary>
        public void Connect(string name)
        {
            if (srv != null)
                throw new Exception("Already connected.");

            // srv is set only once the server has answered, so a failed Connect can be tried again.
            Microsoft.SqlServer.Management.Smo.Server server = new Microsoft.SqlServer.Management.Smo.Server(ClearInput(name));

            // http://support.microsoft.com/kb/969396 -> that KB has been created for SQL 2000 native client but it doesn't say for what SQL version this fix is published
            // the problem is that SMO is not dispatching DeleteByQuery method to the native client.
            // so we'll bypass SMO for 2005 servers to access this particular method and will use the older native client SQLDMO library
            if (server.Information.VersionMajor == 9)
            {
                // LoginSecure selects Windows authentication with a 15-second login timeout,
                // matching the SMO Server built from just the instance name.
                srv2 = new SQLDMO.SQLServer2();
                srv2.LoginSecure = true;
                srv2.LoginTimeout = 15; //seconds
                srv2.Connect(name, "", "");
            }
            srv = server;
        }

        /// <summary>
        /// srv is cleared before the SQLDMO disconnect, so later calls report "Disconnected." even
        /// if DisConnect throws.
        /// </summary>
        public void Disconnect()
        {
            if (srv == null)
                throw new Exception("Already disconnected.");

            srv = null;

            if (srv2 != null)
            {
                srv2.DisConnect();
                srv2 = null;
            }
        }

        /// <summary>
        /// Runs a non-query statement in the context of dbName. On version 9, for dbName "shop" and
        /// query "EXEC x", SQLDMO executes "USE [shop] EXEC x". Otherwise SMO's
        /// Database.ExecuteNonQuery runs the query inside that database. Both paths rethrow with
        /// the query text in the message.
        /// </summary>
        private void ExecuteQuery(string dbName, string query)
        {
            VerifyDatabase(dbName);

            if (srv.Information.VersionMajor == 9)
            {
                try
                {
                    // changing database context
                    string execQuery = String.Format("USE {0} {1}", QuoteName(dbName), query);
                    // The last argument passes the length of the whole combined command, including
                    // the USE prefix.
                    srv2.ExecuteImmediate(execQuery, SQLDMO.SQLDMO_EXEC_TYPE.SQLDMOExec_Default, execQuery.Length);

                }
                catch (Exception e)
                {
                    throw new Exception("Error while executing query: " + query + "." + e.Message);
                }
            }
            else
            {
                // http://msdn.microsoft.com/en-us/library/microsoft.sqlserver.management.smo.executiondatabase.executenonquery.aspx
                try
                {
                    srv.Databases[ClearInput(dbName)].ExecuteNonQuery(query);
                }
                catch(Exception e)
                {
                    throw new Exception("Error while executing query: " + query + "." + e.InnerException.Message); //Database.ExecuteNonQuery always wraps exceptions 
                }
            }
        }

        /// <summary>
        /// An empty field name makes the three-argument overload read the first column.
        /// </summary>
        private string GetQueryResult(string dbName, string query)
        {
            return GetQueryResult(ClearInput(dbName), query, "");
        }

        /// <summary>
        /// Returns the first row's value from the first result table, taken by column name or from
        /// the first column. It returns an empty string when no table or row comes back, and a
        /// DBNull value also gives an empty string through ToString.
        /// </summary>
        private string GetQueryResult(string dbName, string query, string fieldName)
        {
            VerifyDatabase(dbName);

            DataSet ds = srv.Databases[ClearInput(dbName)].ExecuteWithResults(query);

            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                if(String.IsNullOrEmpty(fieldName))
                    return ds.Tables[0].Rows[0][0].ToString();
                else
                    return ds.Tables[0].Rows[0][fieldName].ToString();
            }

            return String.Empty;
        }

        /// <summary>
        /// Needs no connection. It merges the InstalledInstances values from the native and
        /// Wow6432Node registry views, and the HashSet keeps each name once. For example,
        /// {"MSSQLSERVER","SQLEXPRESS"} and {"SQLEXPRESS"} yield both names separated by a space,
        /// in HashSet order. It returns an empty string when neither key or value exists.
        /// </summary>
        public string GetAvailableInstances()
        {
            string[] instances = null;
            string[] instances32 = null;

            using (RegistryKey RK = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
            using (RegistryKey RK32 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server"))
            {
                if (RK != null)
                    instances = (string[])RK.GetValue("InstalledInstances");
                if (RK32 != null)
                    instances32 = (string[])RK32.GetValue("InstalledInstances");
            }

            HashSet<string> unionOfInstances = new HashSet<string>();

            if (instances != null)
                unionOfInstances.UnionWith(instances);
            if (instances32 != null)
                unionOfInstances.UnionWith(instances32);


            return String.Join(" ", unionOfInstances.ToArray());
        }

        public string GetComputerName()
        {
            return Environment.MachineName;
        }

        public int GetVersionMajor()
        {
            CheckConnectivity();

            return srv.Information.VersionMajor;
        }

        public int GetVersionMinor()
        {
            CheckConnectivity();

            return srv.Information.VersionMinor;
        }

        /// <summary>
        /// ProductLevel "SP2" becomes "2" and returns 2. "RTM" fails to parse and returns 0.
        /// </summary>
        public int GetServicePackVersion()
        {
            CheckConnectivity();

            string version = srv.Information.ProductLevel.Replace("SP","");

            int spVersion = 0;
            if (int.TryParse(version, out spVersion))
                return spVersion;
            else
                return 0;
        }

        /// <summary>
        /// A plain substring test on the edition text reported by SMO.
        /// </summary>
        public bool IsExpressEdition()
        {
            CheckConnectivity();

            return srv.Edition.Contains("Express Edition");
        }

        /// <summary>
        /// The query returns 1 when full-text is installed. Any other value, including NULL read as
        /// an empty string, gives false.
        /// </summary>
        public bool IsFullTextInstalled()
        {
            CheckConnectivity();

            return "1" == GetQueryResult("master", "SELECT FullTextServiceProperty('IsFullTextInstalled')");
        }

        /// <summary>
        /// Looks up services through WMI on the local computer. A named instance SQLEXPRESS maps to
        /// MSSQL$SQLEXPRESS; when that lookup is null, the MSSQLSERVER service is used. Unlike the
        /// agent and full-text lookups, this one throws instead of returning null.
        /// </summary>
        private Service SqlService(string instanceName)
        {
            ManagedComputer c = new ManagedComputer();
            // http://msdn.microsoft.com/en-us/library/ms159312(v=sql.105).aspx
            string instanceServiceName = "MSSQL$" + instanceName;
            string defaultServiceName = "MSSQLSERVER";

            Service service = c.Services[instanceServiceName];
            // if not exists then get default one
            if (service == null)
                service = c.Services[defaultServiceName];

            if (service == null)
                throw new Exception(String.Format("SQL Service for {0} is not found", instanceName));

            return service;
        }

        /// <summary>
        /// Same fallback pattern with SQLAgent$name and SQLSERVERAGENT, but it returns null when
        /// neither exists, and callers test for that.
        /// </summary>
        private Service SqlAgent(string instanceName)
        {
            ManagedComputer c = new ManagedComputer();
            string instanceAgentServiceName = "SQLAgent$" + instanceName;
            string defaultAgentServiceName = "SQLSERVERAGENT";

            Service service = c.Services[instanceAgentServiceName];
            // if not exists then get default one
            if (service == null)
                service = c.Services[defaultAgentServiceName];

            return service;
        }

        /// <summary>
        /// Same fallback with MSFTESQL$name and MSFTESQL, returning null when neither exists.
        /// </summary>
        private Service FullTextService(string instanceName)
        {
            ManagedComputer c = new ManagedComputer();
            string instanceServiceName = "MSFTESQL$" + instanceName;
            string defaultServiceName = "MSFTESQL";

            Service service = c.Services[instanceServiceName];
            // if not exists then get default one
            if (service == null)
                service = c.Services[defaultServiceName];

            return service;
        }

        /// <summary>
        /// Blocks until the service reports Stopped, polling every 500 ms. Refresh is needed
        /// because ServiceState keeps its last read value until refreshed.
        /// </summary>
        private void StopService(Service srvc)
        {
            // http://msdn.microsoft.com/en-us/library/microsoft.sqlserver.management.smo.wmi.service.stop.aspx

            if (srvc.ServiceState != ServiceState.Stopped)
            {
                srvc.Stop();
                while (srvc.ServiceState != ServiceState.Stopped)
                {
                    Thread.Sleep(500);
                    srvc.Refresh();
                }
            }
        }

        /// <summary>
        /// Only requests the start and returns without waiting for Running.
        /// </summary>
        private void StartService(Service srvc)
        {
            if (srvc.ServiceState != ServiceState.Running)
            {
                srvc.Start();
            }
        }

        private void StopSqlServer()
        {
            CheckConnectivity();
            Service service = SqlService(srv.InstanceName);
            if (service != null)
                StopService(service);
        }

        private void StartSqlServer()
        {
            CheckConnectivity();
            Service service = SqlService(srv.InstanceName);
            if (service != null)
                StartService(service);
        }

        private void StopSqlAgent()
        {
            CheckConnectivity();
            Service service = SqlAgent(srv.InstanceName);
            if (service != null)
                service.Stop();
        }

        private void StartSqlAgent()
        {
            CheckConnectivity();
            Service service = SqlAgent(srv.InstanceName);
            if (service != null)
                service.Start();
        }

        /// <summary>
        /// Takes an instance name rather than using srv, and silently does nothing when no
        /// full-text service is found. Stop is called without checking the current state.
        /// </summary>
        public void StopFullText(string name)
        {
            // do not check connectvity because we may want to stop service that has been not connected to
            Service service = FullTextService(name);
            if (service != null)
                service.Stop();
        }

        public void StartFullText(string name)
        {
            // do not check connectivity becuase we may want to start service that has been not connected to
            Service service = FullTextService(name);
            if (service != null)
                service.Start();
        }

        /// <summary>
        /// The agent is stopped first and started last, so the engine is never stopped while its
        /// agent is still running. The engine stop waits, but StartService does not, so the agent
        /// start is requested right after the engine start request.
        /// </summary>
        public void RestartSqlServer()
        {
            CheckConnectivity();

            Service sqlService = SqlService(srv.InstanceName);
            Service sqlAgentService = SqlAgent(srv.InstanceName);

            if (sqlAgentService != null)
                StopService(sqlAgentService);

            StopService(sqlService);

            StartService(sqlService);

            if (sqlAgentService != null)
                StartService(sqlAgentService);
        }

        /// <summary>
        /// Works on the given name, not the connected instance, and throws when SqlService finds no
        /// service.
        /// </summary>
        public bool IsSqlServerRunning(string name)
        {
            Service service = SqlService(name);

            return service.ServiceState == ServiceState.Running;
        }

        public bool IsInMixedMode()
        {
            CheckConnectivity();

            // Get the authentication mode
            return srv.Settings.LoginMode == ServerLoginMode.Mixed;   
        }

        /// <summary>
        /// Alter writes the login mode to the server. SQL Server applies an authentication-mode
        /// change only after the service restarts, for example through RestartSqlServer.
        /// </summary>
        public void SetMixedMode()
        {
            CheckConnectivity();

            srv.Settings.LoginMode = ServerLoginMode.Mixed;
            srv.Alter();
        }

        /// <summary>
        /// Refresh makes logins created outside this object visible to Contains.
        /// </summary>
        public bool LoginExists(string name)
        {
            CheckConnectivity();

            srv.Logins.Refresh();
            return srv.Logins.Contains(ClearInput(name));
        }

        /// <summary>
        /// Runs in master through ExecuteQuery. For name "app" and password "p'w", the SQL contains
        /// CREATE LOGIN [app] WITH PASSWORD = 'p''w'. Because CHECK_POLICY is ON, a password the
        /// Windows policy rejects fails with ExecuteQuery's exception.
        /// </summary>
        public void CreateLogin(string name, string password, string defaultDbName)
        {
            ExecuteQuery("master", String.Format("CREATE LOGIN {0} WITH PASSWORD = '{1}', DEFAULT_DATABASE = {2}, CHECK_EXPIRATION = OFF, CHECK_POLICY = ON", QuoteName(name), QuoteString(password), QuoteName(defaultDbName)));
        }

        /// <summary>
        /// Does nothing when the login is missing.
        /// </summary>
        public void DropLogin(string name)
        {
            if(LoginExists(ClearInput(name)))
                srv.Logins[ClearInput(name)].Drop();
        }

        /// <summary>
        /// Throws through VerifyDatabase when the database is missing, rather than returning false.
        /// </summary>
        public bool UserExists(string dbName, string name)
        {
            VerifyDatabase(ClearInput(dbName));

            srv.Databases[ClearInput(dbName)].Users.Refresh();
            return srv.Databases[ClearInput(dbName)].Users.Contains(ClearInput(name));
        }

        /// <summary>
        /// sp_adduser takes the login, the user name inside the database and a role, so the new
        /// user is placed in db_owner.
        /// </summary>
        public void CreateUser(string dbName, string login, string name )
        {
            ExecuteQuery(ClearInput(dbName), String.Format("EXEC sp_adduser '{0}', '{1}', 'db_owner'", QuoteString(login), QuoteString(name)));
        }

        public void DropUser(string dbName, string name)
        {
            ExecuteQuery(ClearInput(dbName), String.Format("EXEC sp_dropuser '{0}'", QuoteString(name)));
        }

        /// <summary>
        /// Refresh makes databases created or dropped elsewhere, including by RESTORE through
        /// ExecuteQuery, show up in Contains.
        /// </summary>
        public bool DatabaseExists(string name)
        {
            CheckConnectivity();

            srv.Databases.Refresh();
            return srv.Databases.Contains(ClearInput(name));
        }

        private string GetDBPath()
        {
            CheckConnectivity();

            return srv.Information.MasterDBPath;
        }

        private string GetLogPath()
        {
            CheckConnectivity();

            return srv.Information.MasterDBLogPath;
        }

        public string GetRootPath()
        {
            CheckConnectivity();

            return srv.Information.RootDirectory;
        }

        /// <summary>
        /// Runs in master and restores publishing.bak from the filePath folder, overwriting any
        /// database of that name. For dbName "site1", the data file goes to
        /// &lt;MasterDBPath&gt;\site1.mdf, the log to &lt;MasterDBLogPath&gt;\site1.ldf, and the
        /// full-text catalog to &lt;MasterDBLogPath&gt;\site1_2.QPublishingFullTextCatalog.
        /// </summary>
        public void RestorePublishingDatabase(string dbName, string filePath)
        {
            ExecuteQuery("master", String.Format(@"RESTORE DATABASE {0} FROM DISK = '{1}\publishing.bak' WITH REPLACE, MOVE 'publishing_data' TO '{2}\{4}.mdf', MOVE 'publishing_log' TO '{3}\{4}.ldf', MOVE 'sysft_QPublishingFullTextCatalog' TO '{3}\{4}_2.QPublishingFullTextCatalog'", QuoteName(dbName), QuoteString(filePath), QuoteString(srv.Information.MasterDBPath), QuoteString(srv.Information.MasterDBLogPath), QuoteString(dbName)));
        }

        /// <summary>
        /// Has no WHERE clause, so every row of the site table is updated. With rootPath "D:\web",
        /// live_directory becomes "D:\web\live", and stage, upload and bin follow the same pattern.
        /// </summary>
        public void UpdateSite(string dbName, string dns, string rootPath)
        {
            // Change the domain name
            ExecuteQuery(dbName, String.Format("UPDATE site SET dns='{0}', live_directory='{1}\\live', stage_directory='{1}\\stage', is_live=1, upload_dir='{1}\\upload', assembly_path='{1}\\bin'", QuoteString(dns), QuoteString(rootPath)));
        }

        /// <summary>
        /// Unlike DropLogin, this throws when the database does not exist.
        /// </summary>
        public void DropDatabase(string name)
        {
            VerifyDatabase(ClearInput(name));

            srv.Databases[ClearInput(name)].Drop();
        }

        /// <summary>
        /// Rebuilds the same full-text catalog that RestorePublishingDatabase relocates.
        /// </summary>
        public void StartFullTextPopulation(string dbName)
        {
            // http://msdn.microsoft.com/en-us/library/ms181587%28v=SQL.105%29.aspx
            ExecuteQuery(ClearInput(dbName), "EXEC sp_fulltext_catalog N'QPublishingFullTextCatalog', 'Rebuild'");
        }

        /// <summary>
        /// Executes the qp_versions procedure in dbName and reads field_value from its first row.
        /// It returns an empty string when no row comes back.
        /// </summary>
        public string GetLatestVersionNumber(string dbName)
        {
            return GetQueryResult(ClearInput(dbName), "EXEC qp_versions ", "field_value");
        }

    }

    /// <summary>
    /// IDispatch-only, so COM clients bind to members by DispId. Existing numbers run from 1 to 28
    /// and must keep their meaning for existing callers, so a new member takes the next number.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("D1F40C5A-6312-4E91-B523-349505EC2485")]
    public interface _SMO
    {
        [DispId(1)]
        void Connect(string name);
        [DispId(2)]
        void Disconnect();
        [DispId(3)]
        int GetVersionMajor();
        [DispId(4)]
        int GetServicePackVersion();
        [DispId(5)]
        bool IsExpressEdition();

        [DispId(6)]
        void RestartSqlServer();
        [DispId(7)]
        void StartFullText(string name);
        [DispId(8)]
        void StopFullText(string name);
        [DispId(9)]
        bool IsInMixedMode();
        [DispId(10)]
        void SetMixedMode();

        [DispId(11)]
        bool LoginExists(string name);
        [DispId(12)]
        void CreateLogin(string name, string password, string defaultDbName);
        [DispId(13)]
        void DropLogin(string name);

        [DispId(14)]
        bool UserExists(string dbName, string name);
        [DispId(15)]
        void CreateUser(string dbName, string login, string name);
        [DispId(16)]
        void DropUser(string dbName, string name);

        [DispId(17)]
        bool DatabaseExists(string name);
        [DispId(18)]
        void RestorePublishingDatabase(string dbName, string filePath);
        [DispId(19)]
        void DropDatabase(string name);

        [DispId(20)]
        void StartFullTextPopulation(string dbName);

        [DispId(21)]
        string GetLatestVersionNumber(string dbName);
        [DispId(22)]
        string GetRootPath();

        [DispId(23)]
        bool IsSqlServerRunning(string name);

        [DispId(24)]
        bool IsFullTextInstalled();


        [DispId(25)]
        string GetAvailableInstances();

        [DispId(26)]
        string GetComputerName();

        [DispId(27)]
        void UpdateSite(string dbName, string dns, string rootPath);

        [DispId(28)]
        int GetVersionMinor();
    }
}

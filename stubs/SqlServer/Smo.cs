// Plain stand-in for SQL Server and its management library SMO (Microsoft.SqlServer.Management.Smo).
// No SQL Server runs here: an instance's state is held in memory, shared by every Server made in
// this process with the same name, and a database runs only the statement forms that DALLENIX
// sends. Only the members that DALLENIX calls are here.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;

namespace Microsoft.SqlServer.Management.Smo
{
	public enum ServerLoginMode
	{
		Integrated,
		Mixed
	}

	public class Information
	{
		public int VersionMajor { get; set; } = 10;
		public int VersionMinor { get; set; } = 50;
		public string ProductLevel { get; set; } = "SP2";
		public string MasterDBPath { get; set; } = @"C:\Program Files\Microsoft SQL Server\MSSQL\DATA";
		public string MasterDBLogPath { get; set; } = @"C:\Program Files\Microsoft SQL Server\MSSQL\DATA";
		public string RootDirectory { get; set; } = @"C:\Program Files\Microsoft SQL Server\MSSQL";
	}

	public class Settings
	{
		public ServerLoginMode LoginMode { get; set; }
	}

	// Databases, logins and users by name, in any case. The state is live, so Refresh has nothing to do.
	public class NamedCollection<T> where T : class
	{
		internal readonly Dictionary<string, T> m_aItems = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

		public void Refresh()
		{
		}

		public bool Contains(string name)
		{
			return m_aItems.ContainsKey(name);
		}

		public T this[string name]
		{
			get { T aItem; m_aItems.TryGetValue(name, out aItem); return aItem; }
		}
	}

	public class Server
	{
		private static readonly Dictionary<string, Server> s_aInstances = new Dictionary<string, Server>(StringComparer.OrdinalIgnoreCase);
		// The instance that every Server of this name shares.
		internal readonly Server m_aInstance;
		private ServerLoginMode m_nLoginMode = ServerLoginMode.Integrated;
		private Information m_aInformation;
		private string m_sEdition = "Express Edition (64-bit)";
		private NamedCollection<Database> m_aDatabases;
		private NamedCollection<Login> m_aLogins;

		public Server(string name)
		{
			if (!s_aInstances.TryGetValue(name, out m_aInstance)) {
				s_aInstances[name] = m_aInstance = this;
				m_aInformation = new Information();
				m_aDatabases = new NamedCollection<Database>();
				m_aLogins = new NamedCollection<Login>();
				m_aDatabases.m_aItems["master"] = new Database(this, "master", new DataSet());
			}
			Name = name;
			Settings = new Settings { LoginMode = m_aInstance.m_nLoginMode };
		}

		public string Name { get; private set; }

		// The part of the name after '\', "" for a default instance.
		public string InstanceName
		{
			get { int i = Name.IndexOf('\\'); return i < 0 ? "" : Name.Substring(i + 1); }
		}

		public Information Information { get { return m_aInstance.m_aInformation; } }
		public string Edition { get { return m_aInstance.m_sEdition; } set { m_aInstance.m_sEdition = value; } }
		public Settings Settings { get; private set; }
		public NamedCollection<Database> Databases { get { return m_aInstance.m_aDatabases; } }
		public NamedCollection<Login> Logins { get { return m_aInstance.m_aLogins; } }

		// Keeps the settings in the instance.
		public void Alter()
		{
			m_aInstance.m_nLoginMode = Settings.LoginMode;
		}
	}

	public class Login
	{
		private readonly Server m_aServer;

		internal Login(Server aServer, string sName)
		{
			m_aServer = aServer;
			Name = sName;
		}

		public string Name { get; private set; }

		public void Drop()
		{
			m_aServer.Logins.m_aItems.Remove(Name);
		}
	}

	public class Database
	{
		internal const string QuotedName = @"\[((?:[^\]]|\]\])*)\]";
		private const string QuotedText = @"'((?:[^']|'')*)'";
		private readonly Server m_aServer;
		// The database's tables, by name; a procedure answers with the table of its name.
		private readonly DataSet m_aData;

		internal Database(Server aServer, string sName, DataSet aData)
		{
			m_aServer = aServer;
			Name = sName;
			m_aData = aData;
			Users = new NamedCollection<Login>();
			RebuiltCatalogs = new List<string>();
		}

		public string Name { get; private set; }
		// Each user by its name, with its login.
		public NamedCollection<Login> Users { get; private set; }
		// The full-text catalogs that sp_fulltext_catalog was asked to rebuild, in turn.
		public List<string> RebuiltCatalogs { get; private set; }

		public void Drop()
		{
			m_aServer.Databases.m_aItems.Remove(Name);
		}

		public void ExecuteNonQuery(string sqlCommand)
		{
			ExecuteWithResults(sqlCommand);
		}

		// As SMO does, a failure is wrapped, with the SQL error's message in the InnerException.
		public DataSet ExecuteWithResults(string sqlCommand)
		{
			try {
				return Run(sqlCommand);
			} catch (Exception e) {
				throw new Exception("Execute failed for Database '" + Name + "'.", e);
			}
		}

		internal DataSet Run(string sSql)
		{
			DataSet aResult = new DataSet();
			Match m;
			sSql = sSql.Trim();
			if (Is(sSql, @"CREATE LOGIN " + QuotedName + " WITH PASSWORD = " + QuotedText + "(,.*)?", out m)) {
				string sLogin = Unquote(m, 1);
				if (m_aServer.Logins.Contains(sLogin)) {
					throw new Exception("The server principal '" + sLogin + "' already exists.");
				}
				m_aServer.Logins.m_aItems[sLogin] = new Login(m_aServer, sLogin);
			} else if (Is(sSql, "EXEC sp_adduser " + QuotedText + ", " + QuotedText + ", " + QuotedText, out m)) {
				if (!m_aServer.Logins.Contains(Unquote(m, 1))) {
					throw new Exception("'" + Unquote(m, 1) + "' is not a valid login or you do not have permission.");
				}
				Users.m_aItems[Unquote(m, 2)] = m_aServer.Logins[Unquote(m, 1)];
			} else if (Is(sSql, "EXEC sp_dropuser " + QuotedText, out m)) {
				if (!Users.m_aItems.Remove(Unquote(m, 1))) {
					throw new Exception("User '" + Unquote(m, 1) + "' does not exist in the current database.");
				}
			} else if (Is(sSql, "RESTORE DATABASE " + QuotedName + " FROM DISK = " + QuotedText + " WITH REPLACE(, MOVE " + QuotedText + " TO " + QuotedText + ")*", out m)) {
				Restore(Unquote(m, 1), Unquote(m, 2).Replace('\\', '/'));
			} else if (Is(sSql, @"UPDATE (\w+) SET (.+)", out m)) {
				Update(m.Groups[1].Value, m.Groups[2].Value);
			} else if (Is(sSql, "EXEC sp_fulltext_catalog N" + QuotedText + ", 'Rebuild'", out m)) {
				RebuiltCatalogs.Add(Unquote(m, 1));
			} else if (Is(sSql, @"SELECT FullTextServiceProperty\('IsFullTextInstalled'\)", out m)) {
				string sService = m_aServer.InstanceName == "" ? "MSFTESQL" : "MSFTESQL$" + m_aServer.InstanceName;
				aResult.Tables.Add().Columns.Add();
				aResult.Tables[0].Rows.Add(new Wmi.ManagedComputer().Services[sService] == null ? 0 : 1);
			} else if (Is(sSql, @"EXEC (\w+)", out m)) {
				DataTable aTable = m_aData.Tables[m.Groups[1].Value];
				if (aTable == null) {
					throw new Exception("Could not find stored procedure '" + m.Groups[1].Value + "'.");
				}
				aResult.Tables.Add(aTable.Copy());
			} else {
				throw new Exception("The statement is not one that this stand-in runs: " + sSql);
			}
			return aResult;
		}

		private static bool Is(string sSql, string sPattern, out Match m)
		{
			m = Regex.Match(sSql, "^" + sPattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			return m.Success;
		}

		private static string Unquote(Match m, int nGroup)
		{
			return m.Groups[nGroup].Value.Replace("]]", "]").Replace("''", "'");
		}

		// The backup is a DataSet saved as XML; the database is made, or replaced, from it.
		private void Restore(string sDatabase, string sBackup)
		{
			if (!File.Exists(sBackup)) {
				throw new Exception("Cannot open backup device '" + sBackup + "'. Operating system error 2(The system cannot find the file specified.).");
			}
			DataSet aData = new DataSet();
			aData.ReadXml(sBackup);
			m_aServer.Databases.m_aItems[sDatabase] = new Database(m_aServer, sDatabase, aData);
		}

		// Sets every row: each assignment is a column, '=', and a quoted text or a number.
		private void Update(string sTable, string sAssignments)
		{
			DataTable aTable = m_aData.Tables[sTable];
			if (aTable == null) {
				throw new Exception("Invalid object name '" + sTable + "'.");
			}
			MatchCollection aSet = Regex.Matches(sAssignments, @"\G\s*(\w+)\s*=\s*(?:" + QuotedText + @"|(-?\d+(?:\.\d+)?))\s*(,|$)");
			if (aSet.Count == 0 || aSet[aSet.Count - 1].Groups[4].Value == ",") {
				throw new Exception("Incorrect syntax near '" + sAssignments + "'.");
			}
			foreach (Match m in aSet) {
				if (!aTable.Columns.Contains(m.Groups[1].Value)) {
					throw new Exception("Invalid column name '" + m.Groups[1].Value + "'.");
				}
				foreach (DataRow aRow in aTable.Rows) {
					aRow[m.Groups[1].Value] = m.Groups[2].Success ? Unquote(m, 2) : m.Groups[3].Value;
				}
			}
		}
	}
}

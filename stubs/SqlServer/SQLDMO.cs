// Plain stand-in for SQL-DMO (the SQLDMO COM library): a connection to the same in-memory instance
// as SMO's Server of that name, running the same statements. Only the members that DALLENIX calls
// are here.
using System;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Smo;

namespace SQLDMO
{
	public enum SQLDMO_EXEC_TYPE
	{
		SQLDMOExec_Default = 0
	}

	public class SQLServer2
	{
		private Server m_aServer;

		public bool LoginSecure { get; set; }
		public int LoginTimeout { get; set; }

		public void Connect(string ServerName, string Login, string Password)
		{
			m_aServer = new Server(ServerName);
		}

		// Runs "USE [database] statement".
		public void ExecuteImmediate(string Command, SQLDMO_EXEC_TYPE ExecutionType, int Length)
		{
			Match m = Regex.Match(Command.Substring(0, Length), "^USE " + Database.QuotedName + " (.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			string sDatabase = m.Groups[1].Value.Replace("]]", "]");
			if (!m.Success || !m_aServer.Databases.Contains(sDatabase)) {
				throw new Exception("Database '" + sDatabase + "' does not exist.");
			}
			m_aServer.Databases[sDatabase].Run(m.Groups[2].Value);
		}

		public void DisConnect()
		{
			m_aServer = null;
		}
	}
}

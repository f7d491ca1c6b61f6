/*
 * Drives the SMO wrapper against the in-memory SQL Server and WMI classes. Server state is kept
 * per name for the whole process, so each test connects to a fresh Guid name and can reach the
 * same instance directly with new Server(name) to set it up or inspect it. Installed instances
 * come from a registry value that Install writes and Dispose removes. Service states, by contrast,
 * are kept per service name only, so a stop in one test stays visible to later ones.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using DALLENIX;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Wmi;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	public class DallenixTests : IDisposable
	{
		private const string m_sKey = @"SOFTWARE\Microsoft\Microsoft SQL Server";
		private readonly SMO m_aSmo = new SMO();
		// Each test has an instance of its own.
		private readonly string m_sName = Guid.NewGuid().ToString("N");

		private static void Install(params string[] aInstances)
		{
			Registry.LocalMachine.CreateSubKey(m_sKey).SetValue("InstalledInstances", aInstances);
		}

		public void Dispose()
		{
			// DeleteValue with false does not throw when a test never called Install.
			Registry.LocalMachine.CreateSubKey(m_sKey).DeleteValue("InstalledInstances", false);
		}

		private static string Error(Action aCall)
		{
			return Assert.ThrowsAny<Exception>(aCall).Message;
		}

		// The publishing database's backup, in the stand-in's form: a DataSet saved as XML.
		private static string Backup()
		{
			string sFolder = Path.Combine(Path.GetTempPath(), "backup");
			Directory.CreateDirectory(sFolder);
			DataSet aData = new DataSet();
			DataTable aSite = aData.Tables.Add("site");
			foreach (string sColumn in new[] { "dns", "live_directory", "stage_directory", "upload_dir", "assembly_path" }) {
				aSite.Columns.Add(sColumn);
			}
			aSite.Columns.Add("is_live", typeof(int));
			aSite.Rows.Add("a.org", "", "", "", "", 0);
			aSite.Rows.Add("b.org", "", "", "", "", 0);
			aData.Tables.Add("qp_versions").Columns.Add("field_value");
			aData.Tables["qp_versions"].Rows.Add("7.1.2");
			// WriteSchema keeps the column types, so after ReadXml is_live is still an int and
			// compares equal to 1 at the row check.
			aData.WriteXml(Path.Combine(sFolder, "publishing.bak"), XmlWriteMode.WriteSchema);
			return sFolder;
		}

		[Fact]
		public void ConnectsOnceAndCallsNeedAConnection()
		{
			Assert.Equal("Disconnected.", Error(() => m_aSmo.GetVersionMajor()));
			Assert.Equal("Disconnected.", Error(() => m_aSmo.LoginExists("sa")));
			m_aSmo.Connect(m_sName);
			Assert.Equal("Already connected.", Error(() => m_aSmo.Connect(m_sName)));
			m_aSmo.Disconnect();
			Assert.Equal("Disconnected.", Error(() => m_aSmo.DatabaseExists("master")));
			Assert.Equal("Already disconnected.", Error(() => m_aSmo.Disconnect()));
		}

		[Fact]
		public void ServerFactsComeFromTheInstance()
		{
			Server aServer = new Server(m_sName);
			m_aSmo.Connect(m_sName);
			// The defaults are ProductLevel SP2 and an Express edition. Information and Edition
			// are held by the shared instance, so the changes made through aServer reach the
			// connected wrapper.
			Assert.Equal(2, m_aSmo.GetServicePackVersion());
			Assert.True(m_aSmo.IsExpressEdition());
			aServer.Information.ProductLevel = "RTM";
			aServer.Edition = "Standard Edition";
			Assert.Equal(0, m_aSmo.GetServicePackVersion());
			Assert.False(m_aSmo.IsExpressEdition());
		}

		[Fact]
		public void SetMixedModeIsKept()
		{
			m_aSmo.Connect(m_sName);
			Assert.False(m_aSmo.IsInMixedMode());
			m_aSmo.SetMixedMode();
			SMO aOther = new SMO();
			// Alter stored the login mode in the shared instance, and a new Server copies it into
			// its Settings.
			aOther.Connect(m_sName);
			Assert.True(aOther.IsInMixedMode());
		}

		[Fact]
		public void CreatesAndDropsLogins()
		{
			m_aSmo.Connect(m_sName);
			m_aSmo.CreateLogin("web", "Pa55word!", "master");
			Assert.True(m_aSmo.LoginExists("web"));
			Assert.Contains("already exists", Error(() => m_aSmo.CreateLogin("web", "Pa55word!", "master")));
			m_aSmo.DropLogin("web");
			Assert.False(m_aSmo.LoginExists("web"));
			m_aSmo.DropLogin("web");
		}

		[Theory]
		[InlineData(10)]
		[InlineData(9)] // SQL Server 2005: the statements go through SQL-DMO
		public void CreatesAndDropsUsersByTheirName(int nVersionMajor)
		{
			// Setting the version on the shared instance before Connect lets the wrapper see it;
			// the same expected error text holds for both versions.
			new Server(m_sName).Information.VersionMajor = nVersionMajor;
			m_aSmo.Connect(m_sName);
			m_aSmo.CreateLogin("weblogin", "Pa55word!", "master");
			m_aSmo.CreateUser("master", "weblogin", "webuser");
			Assert.True(m_aSmo.UserExists("master", "webuser"));
			Assert.False(m_aSmo.UserExists("master", "weblogin"));
			m_aSmo.DropUser("master", "webuser");
			Assert.False(m_aSmo.UserExists("master", "webuser"));
			Assert.Equal("Error while executing query: EXEC sp_adduser 'nobody', 'webuser', 'db_owner'.'nobody' is not a valid login or you do not have permission.",
				Error(() => m_aSmo.CreateUser("master", "nobody", "webuser")));
		}

		[Fact]
		public void RestoresUpdatesPopulatesAndDropsThePublishingDatabase()
		{
			m_aSmo.Connect(m_sName);
			m_aSmo.RestorePublishingDatabase("pub", Backup());
			Assert.True(m_aSmo.DatabaseExists("pub"));
			m_aSmo.UpdateSite("pub", "www.x.org", @"C:\site");
			// EXEC is answered with a copy of the table of that name, so this reads back the site
			// rows. Both rows take the same values because UPDATE sets every row.
			foreach (DataRow aRow in m_aSmo.SqlServer.Databases["pub"].ExecuteWithResults("EXEC site").Tables[0].Rows) {
				Assert.Equal(new object[] { "www.x.org", @"C:\site\live", @"C:\site\stage", @"C:\site\upload", @"C:\site\bin", 1 }, aRow.ItemArray);
			}
			Assert.Equal("7.1.2", m_aSmo.GetLatestVersionNumber("pub"));
			m_aSmo.StartFullTextPopulation("pub");
			Assert.Equal(new[] { "QPublishingFullTextCatalog" }, m_aSmo.SqlServer.Databases["pub"].RebuiltCatalogs);
			m_aSmo.DropDatabase("pub");
			Assert.False(m_aSmo.DatabaseExists("pub"));
			Assert.Equal("Database pub is not found", Error(() => m_aSmo.GetLatestVersionNumber("pub")));
			Assert.Contains("Cannot open backup device", Error(() => m_aSmo.RestorePublishingDatabase("pub", "/nowhere")));
		}

		[Fact]
		public void ServicesComeFromTheInstalledInstances()
		{
			Install("MSSQLSERVER", "SQLEXPRESS");
			Assert.Equal("MSSQLSERVER SQLEXPRESS", m_aSmo.GetAvailableInstances());
			Assert.True(m_aSmo.IsSqlServerRunning("SQLEXPRESS"));
			Assert.True(m_aSmo.IsSqlServerRunning("OTHER"));
			m_aSmo.Connect(m_sName);
			// The Guid name has no backslash, so its InstanceName is empty and the lookup is for
			// MSFTESQL, which the installed MSSQLSERVER provides.
			Assert.True(m_aSmo.IsFullTextInstalled());
			m_aSmo.StopFullText("");
			// A new ManagedComputer still sees Stopped, since the state is kept by service name
			// and not by the object.
			Assert.Equal(ServiceState.Stopped, new ManagedComputer().Services["MSFTESQL"].ServiceState);
			m_aSmo.StartFullText("");
			Assert.Equal(ServiceState.Running, new ManagedComputer().Services["MSFTESQL"].ServiceState);
			Install();
			// With no instances installed no service exists, so full text reads as not installed
			// and the instance lookup fails.
			Assert.False(m_aSmo.IsFullTextInstalled());
			Assert.Equal("SQL Service for OTHER is not found", Error(() => m_aSmo.IsSqlServerRunning("OTHER")));
		}

		[Fact]
		public void RestartSqlServerLeavesEngineAndAgentRunning()
		{
			Install("SQLEXPRESS");
			ManagedComputer aComputer = new ManagedComputer();
			aComputer.Services["MSSQL$SQLEXPRESS"].Stop();
			// The part after the backslash makes SQLEXPRESS the instance, whose engine service was
			// stopped just above.
			m_aSmo.Connect(m_sName + @"\SQLEXPRESS");
			m_aSmo.RestartSqlServer();
			Assert.True(m_aSmo.IsSqlServerRunning("SQLEXPRESS"));
			Assert.Equal(ServiceState.Running, new ManagedComputer().Services["SQLAgent$SQLEXPRESS"].ServiceState);
		}
	}
}

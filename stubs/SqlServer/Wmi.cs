// Plain stand-in for SMO's WMI part (Microsoft.SqlServer.Management.Smo.Wmi): the services of the
// SQL Server instances named in the registry value that DALLENIX's GetAvailableInstances reads,
// each Running until it is stopped in this process. Only the members that DALLENIX calls are here.
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Microsoft.SqlServer.Management.Smo.Wmi
{
	public enum ServiceState
	{
		Stopped,
		Running
	}

	public class ManagedComputer
	{
		public ManagedComputer()
		{
			Services = new NamedCollection<Service>();
			using (RegistryKey aKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server")) {
				string[] aInstances = aKey == null ? null : (string[])aKey.GetValue("InstalledInstances");
				foreach (string sInstance in aInstances ?? new string[0]) {
					bool bDefault = sInstance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase);
					foreach (string sService in bDefault ? new[] { "MSSQLSERVER", "SQLSERVERAGENT", "MSFTESQL" }
						: new[] { "MSSQL$" + sInstance, "SQLAgent$" + sInstance, "MSFTESQL$" + sInstance }) {
						Services.m_aItems[sService] = new Service(sService);
					}
				}
			}
		}

		public NamedCollection<Service> Services { get; private set; }
	}

	public class Service
	{
		private static readonly Dictionary<string, ServiceState> s_aStates = new Dictionary<string, ServiceState>(StringComparer.OrdinalIgnoreCase);

		internal Service(string sName)
		{
			Name = sName;
			Refresh();
		}

		public string Name { get; private set; }
		public ServiceState ServiceState { get; private set; }

		public void Refresh()
		{
			ServiceState nState;
			ServiceState = s_aStates.TryGetValue(Name, out nState) ? nState : ServiceState.Running;
		}

		public void Stop()
		{
			s_aStates[Name] = ServiceState = ServiceState.Stopped;
		}

		public void Start()
		{
			s_aStates[Name] = ServiceState = ServiceState.Running;
		}
	}
}

using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Dranono.Utils4
{
	/// <summary>
	/// Installs (and removes) a ServiceApp as a Windows service that runs as LocalSystem and starts
	/// automatically.
	/// </summary>
	[RunInstaller(false)]
	public class SIXServiceInstaller : Installer
	{
		public SIXServiceInstaller(string name, string displayName, string description)
		{
			ServiceProcessInstaller process = new ServiceProcessInstaller();
			process.Account = ServiceAccount.LocalSystem;

			ServiceInstaller service = new ServiceInstaller();
			service.ServiceName = name;
			service.DisplayName = displayName;
			service.Description = description;
			service.StartType = ServiceStartMode.Automatic;

			Installers.Add(process);
			Installers.Add(service);
		}
	}
}

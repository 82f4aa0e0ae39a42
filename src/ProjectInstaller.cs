using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace VelveNia
{
    /// <summary>
    /// Run by ManagedInstallerClass.InstallHelper for Program.Main's --install and --uninstall.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            // LocalSystem lets ProcessExtensions.StartProcessAsCurrentUser take the console user's token.
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller { ServiceName = "VelveNia", StartType = ServiceStartMode.Automatic });
        }
    }
}

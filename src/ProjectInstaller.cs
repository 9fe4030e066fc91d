using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace DriverMFT_RegistrySettingService
{
    /// <summary>
    /// Found by ManagedInstallerClass.InstallHelper (Program.Main, -i and -u). LocalSystem, because the
    /// service writes HKLM and takes the console user's token.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            processInstaller.Account = ServiceAccount.LocalSystem;
            ServiceInstaller serviceInstaller = new ServiceInstaller();
            serviceInstaller.ServiceName = "DriverMFTService";
            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}

/*
 * Entry point that, when run interactively, installs or uninstalls this executable as a Windows
 * service through the installer helper. When started by the Service Control Manager, it hands one
 * service instance to ServiceBase.Run.
 */
using System.ServiceProcess;

namespace DriverMFT_RegistrySettingService
{
    static class Program
    {
        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
         static void Main(string[] args)

        {
            if (System.Environment.UserInteractive)
            {
                // Arguments are joined with no separator, so only a single -i, -install, -u or
                // -uninstall matches. For example, passing -i and -u gives "-i-u", which matches
                // nothing and exits without action.
                string parameter = string.Concat(args);
                switch (parameter)
                {
                    case "-i":
                    case "-install":
                        System.Configuration.Install.ManagedInstallerClass.InstallHelper(new string[] { System.Reflection.Assembly.GetExecutingAssembly().Location });
                        break;
                    case "-u":
                    case "-uninstall":
                        System.Configuration.Install.ManagedInstallerClass.InstallHelper(new string[] { "/u", System.Reflection.Assembly.GetExecutingAssembly().Location });
                        break;
                }
                
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new BRIVERIA_Driver_MFT_Service() };
                // Blocks until the service stops.
                ServiceBase.Run(ServicesToRun);
            }
        }


    }
}

/*
 * Checks the service's installers in two ways. First it finds every type marked RunInstaller(true)
 * by reflection and inspects its child installers. Then it runs Mono's installutil.exe to
 * uninstall the built service assembly.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using DriverMFT_RegistrySettingService;
using Xunit;

public class InstallerTests
{
    static readonly string ServiceExe = typeof(BRIVERIA_Driver_MFT_Service).Assembly.Location;

    [Fact]
    public void InstallHelpersInstallersInstallTheServiceUnderItsNameAsLocalSystem()
    {
        // Each RunInstaller(true) type is created with its default constructor, and the child
        // installers of all of them are flattened into one array.
        Installer[] installers = typeof(BRIVERIA_Driver_MFT_Service).Assembly.GetTypes()
            .Where(type => type.GetCustomAttributes(typeof(RunInstallerAttribute), false).Contains(RunInstallerAttribute.Yes))
            .SelectMany(type => ((Installer)Activator.CreateInstance(type)).Installers.Cast<Installer>()).ToArray();

        // Single() also fails if more than one ServiceInstaller or ServiceProcessInstaller is
        // found.
        Assert.Equal(new BRIVERIA_Driver_MFT_Service().ServiceName, installers.OfType<ServiceInstaller>().Single().ServiceName);
        Assert.Equal(ServiceAccount.LocalSystem, installers.OfType<ServiceProcessInstaller>().Single().Account);
    }

    [Fact]
    public void InstallUtilUninstallsThroughTheInstallers()
    {
        // installutil.exe is looked for beside the runtime's own core library.
        string installUtil = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "installutil.exe");
        Process process = Process.Start(new ProcessStartInfo("mono", "\"" + installUtil + "\" /u \"" + ServiceExe + "\"")
        { UseShellExecute = false, RedirectStandardOutput = true });

        // Standard output is read to its end before WaitForExit, so a full pipe can't stall the
        // child.
        Assert.Contains("OnAfterUninstall", process.StandardOutput.ReadToEnd());
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}

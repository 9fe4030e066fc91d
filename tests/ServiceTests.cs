/*
 * Drives the service's OnStart in-process with cameras listed in a temporary CAMERA_LIST file. It
 * then checks the HKLM plugin values, the HKCU camera values that reg writes from another process,
 * and the lines OnStart adds to ServiceLog.txt. One test starts the service under mono-service
 * instead and stops it with SIGTERM.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Xml.Linq;
using DriverMFT_RegistrySettingService;
using Microsoft.Win32;
using Xunit;

// One test at a time: they share the environment (PATH, CAMERA_LIST), the registry and the log.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs against the test command's own registry folders ($MONO_REGISTRY_PATH, $HOME/.mono/registry).
/// </summary>
public class ServiceTests
{
    const string DeviceClass = @"SYSTEM\CurrentControlSet\Control\DeviceClasses\{e5323777-f976-4f5b-9b55-b94699c46e44}\";
    const string Preferred = "Intel(R) RealSense(TM) 3D Camera (Front F200) RGB";
    static readonly string ServiceExe = typeof(BRIVERIA_Driver_MFT_Service).Assembly.Location;
    static readonly string LogFile = Path.Combine(Path.GetDirectoryName(ServiceExe), "ServiceLog.txt");
    static readonly string UserSetting = Environment.GetEnvironmentVariable("HOME")
        + "/.mono/registry/CurrentUser/software/briveria/virtualcamera/virtualcamera/setting";

    [Fact]
    public void StartSetsThePluginOnEachCameraInterfaceAndWritesThePreferredCameraForTheUser()
    {
        // One camera interface gets a Device Parameters key under #GLOBAL and the other gets none,
        // so only the first can take the plugin value.
        Registry.LocalMachine.CreateSubKey(DeviceClass + @"##?#usb#cam\#GLOBAL\Device Parameters").Close();
        Registry.LocalMachine.CreateSubKey(DeviceClass + "##?#usb#bare").Close();

        // Three cameras are listed, yet each step logs once, with RegisterDLL logged twice.
        Assert.Equal(new[] { "SetRegistryKeyValue", "RegisterDLL", "RegisterDLL", "CreateAndLaunchProcess" },
            Start("USB Camera|usb#1", Preferred + @"|\\?\usb#vid_8086&pid_0a66", Preferred + "|usb#3"));
        Assert.Equal("{A67F9B84-ECB4-4544-8DEF-69ADFF30FB88}", Registry.LocalMachine.OpenSubKey(
            DeviceClass + @"##?#usb#cam\#GLOBAL\Device Parameters").GetValue("CameraPostProcessingPluginCLSID"));
        // The service sets nothing where Device Parameters is missing, and it creates no keys
        // there either.
        Assert.Null(Registry.LocalMachine.OpenSubKey(DeviceClass + @"##?#usb#bare\#GLOBAL"));
        // Two cameras have the preferred name; the hardware id of the first one listed is stored.
        Assert.Equal(new[] { @"\\?\usb#vid_8086&pid_0a66", Preferred }, UserValues());
    }

    [Fact]
    public void StartTakesDeviceZeroWithoutThePreferredCameraAndWritesNothingWithoutACamera()
    {
        // No camera has the preferred name, so device 0 is used. The quotes in its friendly name
        // don't reach the stored value.
        Start("USB \"HD\" Camera|usb#1", "Other Camera|usb#2");
        Assert.Equal(new[] { "usb#1", "USB HD Camera" }, UserValues());

        Directory.Delete(UserSetting, true);
        // With no camera, the last logged line is the count, and the HKCU key is not recreated.
        Assert.Equal("deviceCount 0", Start().Last());
        Assert.False(Directory.Exists(UserSetting));
    }

    [Fact]
    public void StartLogsEachFailureAndRunsToItsEnd()
    {
        // Removing the class key makes the registry step fail. A PATH with no tools makes regsvr32
        // and reg unfindable, which gives Win32 error 2. PATH is restored in finally because the
        // other tests share it.
        Registry.LocalMachine.DeleteSubKeyTree(DeviceClass, false);
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", "/nonexistent");
        string[] log;
        try
        {
            log = Start("USB Camera|usb#1");
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // Each step logs its name, then a failure line. The reg step fails twice, once for each of
        // its two values.
        string[] expected = { "SetRegistryKeyValue", "BRIVERIA MFT Set Registry Value : ", "RegisterDLL",
            @"BRIVERIA MFT Register DLL C:\Program Files (x86)\", "RegisterDLL", @"BRIVERIA MFT Register DLL C:\Program Files\",
            "CreateAndLaunchProcess", @"CreateProcessAsUser reg add HKCU\", @"CreateProcessAsUser reg add HKCU\" };
        Assert.Equal(expected.Length, log.Length);
        Assert.All(expected.Zip(log, (prefix, line) => line.StartsWith(prefix)), Assert.True);
        Assert.EndsWith(" Error : 2", log.Last());
    }

    [Fact]
    public void ServiceHostStartsTheServiceThroughMainAndStopsItOnSigterm()
    {
        Registry.LocalMachine.CreateSubKey(DeviceClass).Close();
        // Only a free name is wanted: the file is deleted so mono-service can create the lock
        // there. The host's process id is later read back from that lock file.
        string lockFile = Path.GetTempFileName();
        File.Delete(lockFile);
        long before = LogLength();
        ProcessStartInfo startInfo = new ProcessStartInfo("mono-service", "--debug -l:" + lockFile + " \"" + ServiceExe + "\"")
        { UseShellExecute = false, RedirectStandardError = true };
        // An empty CAMERA_LIST names no file, so the service sees zero cameras.
        startInfo.EnvironmentVariables["CAMERA_LIST"] = "";
        Process host = Process.Start(startInfo);
        string errors = null;
        // Standard error is drained on its own thread while the test polls the log, which keeps
        // the pipe from filling.
        Thread reader = new Thread(() => errors = host.StandardError.ReadToEnd());
        reader.Start();
        // Polls for up to 300 × 100 ms, that is 30 seconds.
        for (int i = 0; i < 300 && !NewLog(before).Contains("deviceCount 0"); i++)
        {
            Thread.Sleep(100);
        }
        Thread.Sleep(1000);
        Process.Start("kill", "-TERM " + File.ReadAllText(lockFile)).WaitForExit();

        Assert.True(host.WaitForExit(10000));
        reader.Join();
        Assert.Equal(0, host.ExitCode);
        string dll = @"\BRIVERIA\PixelMaster Video HDR\BRIVERIA_Video_DSP.dll";
        Assert.Equal(new[] { "regsvr32: /s", @"regsvr32: C:\Program Files (x86)" + dll, "regsvr32: /s", @"regsvr32: C:\Program Files" + dll },
            errors.Split('\n').Where(line => line.StartsWith("regsvr32")));
    }

    /// <summary>
    /// Calls OnStart as the service host does, with these cameras, and returns the messages it logged.
    /// </summary>
    static string[] Start(params string[] cameras)
    {
        string cameraList = Path.GetTempFileName();
        File.WriteAllLines(cameraList, cameras);
        Environment.SetEnvironmentVariable("CAMERA_LIST", cameraList);
        long before = LogLength();
        // OnStart is protected, so it is reached through ServiceBase by reflection.
        typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(new BRIVERIA_Driver_MFT_Service(), new object[] { new string[0] });
        return NewLog(before);
    }

    static long LogLength()
    {
        return File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
    }

    static string[] NewLog(long before)
    {
        // Only the text past the length recorded earlier is kept, and a fixed 20-character prefix
        // is cut from each line.
        return LogLength() == 0 ? new string[0] : File.ReadAllText(LogFile).Substring((int)before)
            .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Substring(20)).ToArray();
    }

    /// <summary>
    /// devicename and devicedisplayname, read from Mono's file, as reg wrote it from another process.
    /// </summary>
    static string[] UserValues()
    {
        // Values are sorted by name, descending, so devicename comes before devicedisplayname.
        return XDocument.Load(UserSetting + "/values.xml").Root.Elements()
            .OrderByDescending(value => (string)value.Attribute("name")).Select(value => value.Value).ToArray();
    }
}

/*
 * Runs as a Windows service whose start-up configures a camera stack. It writes a post-processing
 * plugin CLSID into the device parameters of each interface under one device class. It registers a
 * DSP DLL from both Program Files locations, then picks a video capture device through the
 * wrapper's enumeration. It stores that device's name and hardware ID in the user's virtual camera
 * settings by launching reg.exe through an impersonation helper. GetCamFriendlyName_HWID fills two
 * instance fields that OnStart and CheckVCAMRegistryKey read afterwards, so it must run before
 * either uses them.
 */
using System;
using BriveriaHdrSettings; 

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

using System.Configuration.Install;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ComponentModel;
using System.ServiceProcess;

namespace DriverMFT_RegistrySettingService
{
    public class BRIVERIA_Driver_MFT_Service : ServiceBase
    {
        /// <summary>
        /// Empty until OnStart sets it, and Log appends to this path, so Log depends on OnStart
        /// having run first.
        /// </summary>
        static string m_LogFile = "";
        /// <summary>
        /// Directory of the running assembly, fixed once when the type loads; the log file is
        /// placed there.
        /// </summary>
        static string m_CurrentdirectoryName = (new FileInfo(Assembly.GetExecutingAssembly().Location)).DirectoryName;

        /// <summary>
        /// Chosen device's friendly name and hardware ID, written by GetCamFriendlyName_HWID and
        /// read when building the reg commands or refreshing the settings key.
        /// </summary>
        private string str_FinalDevicesFriendlyName = "";
        private string str_FinalDevicesHardwareID = "";

        public BRIVERIA_Driver_MFT_Service()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The log path is set first so that every later Log call has a target. After that come the
        /// plugin registry value, DLL registration at both install paths, and finally the device
        /// lookup, whose result decides whether the settings are written.
        /// </summary>
        protected override void OnStart(string[] args)
        {
          
            if (m_LogFile == "")
            {
                m_LogFile = m_CurrentdirectoryName + @"\ServiceLog.txt";
               
            }
            SetRegistryKeyValue();
            RegisterDLL(@"C:\Program Files (x86)\BRIVERIA\PixelMaster Video HDR\BRIVERIA_Video_DSP.dll");
            RegisterDLL(@"C:\Program Files\BRIVERIA\PixelMaster Video HDR\BRIVERIA_Video_DSP.dll");

            if (GetCamFriendlyName_HWID())
            {
                Log("CreateAndLaunchProcess");
                // HKCU is resolved in the launched reg.exe process, not in this service. The value
                // is wrapped in double quotes after QuoteSafe strips embedded ones, so a name such
                // as Cam "A" becomes Cam A and cannot end the quoted argument early.
                string strCommandFriendly = @"reg add HKCU\Software\BRIVERIA\VirtualCamera\VirtualCamera\Setting /t REG_SZ  /v devicedisplayname /d """ + QuoteSafe(str_FinalDevicesFriendlyName) + @""" /f";
                string strCommandHWID = @"reg add HKCU\Software\BRIVERIA\VirtualCamera\VirtualCamera\Setting /t REG_SZ  /v devicename /d """ + QuoteSafe(str_FinalDevicesHardwareID) + @""" /f";
                CreateProcessWithImpersonate.CreateAndLaunchProcess(strCommandFriendly);
                CreateProcessWithImpersonate.CreateAndLaunchProcess(strCommandHWID);
            }
        }

        /// <summary>
        /// Returns an empty string for null; otherwise removes every double-quote character and
        /// keeps the rest unchanged.
        /// </summary>
        private static string QuoteSafe(string value)
        {
            return value == null ? "" : value.Replace("\"", "");
        }

        /// <summary>
        /// Walks each subkey of one device-class key in HKLM and sets a fixed plugin CLSID string
        /// in its #GLOBAL\Device Parameters subkey. Subkeys without that path open as null and are
        /// skipped. Any exception ends the loop and is traced and logged, so subkeys after the
        /// failing one are left unchanged.
        /// </summary>
        private void SetRegistryKeyValue()
        {
            Log("SetRegistryKeyValue");
           
                try
                {
                    // Opened read-only because only its subkey names are needed; the writes go to
                    // the separate per-interface keys opened below.
                    RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceClasses\{e5323777-f976-4f5b-9b55-b94699c46e44}", false);

                    foreach (var SubName in rootKey.GetSubKeyNames())
                    {
                        string Path = @"SYSTEM\CurrentControlSet\Control\DeviceClasses\{e5323777-f976-4f5b-9b55-b94699c46e44}\" + SubName + @"\#GLOBAL\Device Parameters";
                        // Opened writable because SetValue on a key opened read-only throws.
                        RegistryKey Key = Registry.LocalMachine.OpenSubKey(Path, true);
                        if (Key != null)
                        {
                            Key.SetValue(@"CameraPostProcessingPluginCLSID", "{A67F9B84-ECB4-4544-8DEF-69ADFF30FB88}", RegistryValueKind.String);
                            Key.Close();

                        }
                    }
                    rootKey.Close();
                }
                catch (Exception e)
                {
                    Trace.WriteLine(@"BRIVERIA MFT Set Registry Value : " + e.Message);
                    Log(@"BRIVERIA MFT Set Registry Value : " + e.Message);
                }
            
        }



        /// <summary>
        /// Runs regsvr32 in silent mode (/s) on the given path. The path is quoted because it
        /// contains spaces. Only a failure to start the process is caught and logged; the exit code
        /// is not read, so a path that is absent leaves no log entry.
        /// </summary>
        void RegisterDLL(string dllPath)
        {
            Log("RegisterDLL");
            try
            {
                string args = @"/s """ + dllPath + @"""";

                Process process = new Process();

                process.StartInfo.FileName = @"regsvr32.exe";

                process.StartInfo.Arguments = args;

                process.StartInfo.UseShellExecute = false;

                process.StartInfo.CreateNoWindow = true;

                process.StartInfo.RedirectStandardOutput = true;

                process.Start();

                // Blocking here keeps the two registrations from OnStart sequential and finished
                // before device enumeration starts.
                process.WaitForExit();
                process.Close();
            }
            catch(Exception e)
            {
                Trace.WriteLine(@"BRIVERIA MFT Register DLL : " + e.Message);
                Log(@"BRIVERIA MFT Register DLL " + dllPath + e.Message);
            }

            
        }


        protected override void OnStop()
        {
        }

        /// <summary>
        /// Returns false if the wrapper cannot be constructed or reports no devices. Otherwise it
        /// sets both fields from the first device whose friendly name equals one fixed camera name,
        /// or from device 0 if none matches, and returns true.
        /// </summary>
        private bool GetCamFriendlyName_HWID()
        {
            BriveriaMfWrapper _mfWrapper;
            try
            {
                _mfWrapper = new BriveriaMfWrapper();
            }
            catch (Exception e)
            {
                Trace.WriteLine(@"MFWrapper " + e.Message);
                Log(@"MFWrapper " + e.Message);
                return false;
            }
            // The device is initialised at 640x480 with zero and null arguments before the count
            // is read.
            _mfWrapper.InitVideoDevice(640, 480, 0, IntPtr.Zero, IntPtr.Zero);
            String[] devicesFriendlyName, devicesHWID;
            int deviceCount = _mfWrapper.getDeviceCount();
            if (deviceCount <= 0)
            {
                Log(@"deviceCount 0");
                return false;
            }
            devicesFriendlyName = new String[deviceCount];
            devicesHWID = new String[deviceCount];

            // Two unmanaged buffers of 200 and 255 bytes are reused for every device, and
            // PtrToStringAuto reads each string up to its terminator. Both early returns happen
            // before this allocation, so only this path frees memory.
            IntPtr friendlyName = Marshal.AllocHGlobal(200);
            IntPtr hardwareID = Marshal.AllocHGlobal(255);
            bool bIsFind = false;
            for (int index = 0; index < deviceCount; index++)
            {
                _mfWrapper.getDeviceHardwareID(index, hardwareID);
                _mfWrapper.getDeviceFriendlyName(index, friendlyName);
                devicesHWID[index] = Marshal.PtrToStringAuto(hardwareID);
                devicesFriendlyName[index] = Marshal.PtrToStringAuto(friendlyName);

                // Exact, case-sensitive comparison; the first match stops the loop, so later
                // devices are never read.
                if (devicesFriendlyName[index] == "Intel(R) RealSense(TM) 3D Camera (Front F200) RGB")
                {
                    
                    str_FinalDevicesFriendlyName = devicesFriendlyName[index];
                    str_FinalDevicesHardwareID = devicesHWID[index];
                    bIsFind = true;
                    break;
                }
            }

            // Fallback: with three devices and no match, index 0 is used, which exists because
            // deviceCount was checked to be above zero.
            if (!bIsFind)
            {
                str_FinalDevicesFriendlyName = devicesFriendlyName[0];
                str_FinalDevicesHardwareID = devicesHWID[0];
            }

            Marshal.FreeHGlobal(friendlyName);
            Marshal.FreeHGlobal(hardwareID);
            Trace.WriteLine(str_FinalDevicesFriendlyName);
            Trace.WriteLine(str_FinalDevicesHardwareID);

            return true;
        }

        /// <summary>
        /// Refreshes the settings key directly in this process's HKCU. If the key exists, each
        /// value is rewritten only when it differs from the chosen device. If not, the key is
        /// created with both values plus a deviceguid string.
        /// </summary>
        private void CheckVCAMRegistryKey()
        {

            if(!GetCamFriendlyName_HWID())
            {
                return;
            }

            RegistryKey reg = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\BRIVERIA\VirtualCamera\VirtualCamera\Setting", true);

           
            if (reg != null)
            {
                if (reg.GetValue("devicedisplayname").ToString() != str_FinalDevicesFriendlyName)
                {
                    reg.SetValue("devicedisplayname", str_FinalDevicesFriendlyName, RegistryValueKind.String);
                }

                if (reg.GetValue("devicename").ToString() != str_FinalDevicesHardwareID)
                {
                    reg.SetValue("devicename", str_FinalDevicesHardwareID, RegistryValueKind.String);
                }
                reg.Close();
                Trace.WriteLine(@"Check VCAM Reg OK");
            }
            else
            {
                RegistryKey regKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\BRIVERIA\VirtualCamera\VirtualCamera\Setting", RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (regKey != null)
                {
                    regKey.SetValue("devicedisplayname", str_FinalDevicesFriendlyName, RegistryValueKind.String);
                    regKey.SetValue("deviceguid", "00000000-0000-0000-0000-000000000000", RegistryValueKind.String);
                    regKey.SetValue("devicename", str_FinalDevicesHardwareID, RegistryValueKind.String);
                    regKey.Close();
                    Trace.WriteLine(@"Create VCAM Reg OK");
                }
                else
                {
                    Trace.WriteLine(@"Create VCAM RegKey Failed");
                }
            }
        }

        /// <summary>
        /// Each call opens, appends and closes the file. The line starts with local time as
        /// year-month-day and 24-hour hour:minute:second, followed by the message and a newline.
        /// </summary>
        public static void Log(string logMessage)
        {
            File.AppendAllText(m_LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + logMessage + Environment.NewLine);
        }


        
        /// <summary>
        /// Releases designer components only on an explicit Dispose, not from finalization, then
        /// lets ServiceBase clean up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;

        #region Component Designer generated code
        /// <summary> 
        /// 設計工具支援所需的方法 - 不要使用程式碼編輯器修改
        /// 這個方法的內容。
        /// </summary>
        private void InitializeComponent()
        {

            this.ServiceName = "DriverMFTService";
        }
        #endregion
    }
}

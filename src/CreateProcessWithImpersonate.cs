using System;
using System.Runtime.InteropServices;

namespace DriverMFT_RegistrySettingService
{
    /// <summary>
    /// Runs a command line as the user at the console, so that what it writes to HKCU lands in that
    /// user's hive instead of the service account's.
    /// </summary>
    public static class CreateProcessWithImpersonate
    {
        private const uint CREATE_NO_WINDOW = 0x08000000;
        private const uint INFINITE = 0xFFFFFFFF;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
            IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Starts commandLine with the console user's token on winsta0\default, without a window, and
        /// waits for it to end. Returns false, after logging why, when there is no console user or the
        /// process can't start.
        /// </summary>
        public static bool CreateAndLaunchProcess(string commandLine)
        {
            IntPtr userToken;
            uint sessionId = WTSGetActiveConsoleSessionId();
            if (!WTSQueryUserToken(sessionId, out userToken))
            {
                BRIVERIA_Driver_MFT_Service.Log(@"WTSQueryUserToken session " + sessionId + @" Error : " + Marshal.GetLastWin32Error());
                return false;
            }

            STARTUPINFO startupInfo = new STARTUPINFO();
            startupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFO));
            startupInfo.lpDesktop = @"winsta0\default";
            PROCESS_INFORMATION processInfo;
            if (!CreateProcessAsUser(userToken, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, CREATE_NO_WINDOW,
                IntPtr.Zero, null, ref startupInfo, out processInfo))
            {
                BRIVERIA_Driver_MFT_Service.Log(@"CreateProcessAsUser " + commandLine + @" Error : " + Marshal.GetLastWin32Error());
                CloseHandle(userToken);
                return false;
            }

            // Waits like RegisterDLL does, so the next command starts only after this one ends.
            WaitForSingleObject(processInfo.hProcess, INFINITE);
            CloseHandle(processInfo.hProcess);
            CloseHandle(processInfo.hThread);
            CloseHandle(userToken);
            return true;
        }
    }
}

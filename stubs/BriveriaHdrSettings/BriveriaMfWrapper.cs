// Stand-in for the camera wrapper library, a device library that can't be had here, with only the
// members that the service calls. Its cameras come from the text file named by the environment
// variable CAMERA_LIST, one a line: friendly name|hardware id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BriveriaHdrSettings
{
    public class BriveriaMfWrapper
    {
        private List<string[]> m_Devices = new List<string[]>();

        /// <summary>
        /// Reads the camera list. No variable, or no file, means no camera.
        /// </summary>
        public void InitVideoDevice(int width, int height, int deviceIndex, IntPtr window, IntPtr callback)
        {
            m_Devices.Clear();
            string listFile = Environment.GetEnvironmentVariable("CAMERA_LIST");
            if (listFile != null && File.Exists(listFile))
            {
                foreach (string line in File.ReadAllLines(listFile))
                {
                    m_Devices.Add((line + "|").Split('|'));
                }
            }
        }

        public int getDeviceCount()
        {
            return m_Devices.Count;
        }

        public void getDeviceHardwareID(int index, IntPtr buffer)
        {
            WriteString(m_Devices[index][1], buffer, 255);
        }

        public void getDeviceFriendlyName(int index, IntPtr buffer)
        {
            WriteString(m_Devices[index][0], buffer, 200);
        }

        /// <summary>
        /// Writes the value NUL-terminated within the caller's size bytes, as Marshal.PtrToStringAuto
        /// reads it: UTF-16 on Windows, UTF-8 where a char is one byte (Mono on Linux).
        /// </summary>
        private static void WriteString(string value, IntPtr buffer, int size)
        {
            Encoding encoding = Marshal.SystemDefaultCharSize == 1 ? Encoding.UTF8 : Encoding.Unicode;
            while (encoding.GetByteCount(value) > size - Marshal.SystemDefaultCharSize)
            {
                value = value.Substring(0, value.Length - 1);
            }
            byte[] bytes = encoding.GetBytes(value + "\0");
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
        }
    }
}

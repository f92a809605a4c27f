using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PolicyExecutor.Utils
{
    /// <summary>
    /// Operating system and process bitness checks used by activities that pick a script variant.
    /// </summary>
    public class OSDetection
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWow64Process(IntPtr hProcess, [MarshalAs(UnmanagedType.Bool)] out bool wow64Process);

        /// <summary>
        /// Windows NT 6.0 (Vista / Server 2008) or later.
        /// </summary>
        public static bool isVistaOrAbove()
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version.Major >= 6;
        }

        /// <summary>
        /// True when the process runs as a 64-bit process: on a 64-bit OS a process is 64-bit unless
        /// it runs under WOW64. For the current process the pointer size answers directly.
        /// </summary>
        public static bool Is64BitProc(Process process)
        {
            if (!Environment.Is64BitOperatingSystem)
            {
                return false;
            }
            if (process.Id == Process.GetCurrentProcess().Id)
            {
                return Environment.Is64BitProcess;
            }
            bool isWow64;
            if (!IsWow64Process(process.Handle, out isWow64))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            return !isWow64;
        }
    }
}

using System;
using System.Runtime.InteropServices;

namespace dradaria.agent.module.LocalResourceModule
{
    /// <summary>Class which makes a call to Kernal32 dll using GlobalMemoryStatusEx </summary>
    public class PinvokeGlobalMemStatEx
    {

        /// <summary>kernal32 call for global mem status</summary>
        /// <param name="lpBuffer">Memory status structure as output</param>
        /// <returns>if it is a sucess or not</returns>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        /// <summary>Gets memory details from kernal32 dll GlobalMemoryStatusEx call, which provides information about total,available and other physical,virtual memory information</summary>
        /// <returns>MEMORYSTATUSEX</returns>
        public MEMORYSTATUSEX GetMemDetails()
        {
            MEMORYSTATUSEX memStatEx = new MEMORYSTATUSEX();
            // dwLength must hold the structure size before the call; 64 bytes matches the nine
            // fields declared below.
            memStatEx.dwLength = 64;
            // The return value is not checked, so after a failed call the fields keep their
            // defaults of zero and still pass through the division below.
            bool isSucess = GlobalMemoryStatusEx(ref memStatEx);
            //convert memory to kbs
            memStatEx.ullAvailPhys = memStatEx.ullAvailPhys / 1024;
            memStatEx.ullAvailVirtual = memStatEx.ullAvailVirtual / 1024;
            memStatEx.ullTotalPhys = memStatEx.ullTotalPhys / 1024;
            memStatEx.ullTotalVirtual = memStatEx.ullTotalVirtual / 1024;
            return memStatEx;
        }

        /// <summary>MEMORYSTATUSEX structure</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MEMORYSTATUSEX
        {
            /// <summary>No.of bytes in structure</summary>
            public int dwLength;

            ///<summary>Int32 value identifying the memory load approximation. : 0 (low) to 100 (high</summary>
            public int dwMemoryLoad;

            /// <summary>Int64 value with the amount of actual physical memory, in bytes</summary>
            public ulong ullTotalPhys;

            /// <summary>Int64 value with the amount of physical memory currently available, in bytes</summary>
            public ulong ullAvailPhys;

            /// <summary>Int64 value with the current committed memory limit for the system or the current process, whichever is smaller, in bytes. This value is defined in Pagefile.sys and will be extended when more memory is needed</summary>
            public ulong ullTotalPageFile;

            /// <summary>Int64 value with the maximum amount of memory the current process can commit, in bytes. This value is equal to or smaller than the system-wide available commit value</summary>
            public ulong ullAvailPageFile;

            /// <summary>Int64 represents the size of the user-mode portion of the virtual address space of the calling process, in bytes. This value is currently 2 GB for 32-bit processes and 8 TB for 64-bit processes.</summary>
            public ulong ullTotalVirtual;

            /// <summary>Int64 value of the user-mode portion of the virtual address space of the calling process, in bytes</summary>
            public ulong ullAvailVirtual;

            /// <summary>Int64 value of the extended memory available in 64bit process</summary>
            public ulong ullAvailExtendedVirtual;
        }
    }
}

using System;

namespace dradaria.agent.module.LocalResourceModule
{
    /// <summary>I/O counters and processor times of one process, as read from NtQuerySystemInformation</summary>
    internal class IOAndCPUInformation
    {
        /// <summary>Process identifier</summary>
        public Int64 ProcessID { get; set; }

        /// <summary>Number of read operations since the process started</summary>
        public Int64 ReadOperationCount { get; set; }

        /// <summary>Number of write operations since the process started</summary>
        public Int64 WriteOperationCount { get; set; }

        /// <summary>Number of other I/O operations since the process started</summary>
        public Int64 OtherOperationCount { get; set; }

        /// <summary>Bytes read since the process started</summary>
        public Int64 ReadTransferCount { get; set; }

        /// <summary>Bytes written since the process started</summary>
        public Int64 WriteTransferCount { get; set; }

        /// <summary>Bytes moved by other I/O operations since the process started</summary>
        public Int64 OtherTransferCount { get; set; }

        /// <summary>Time spent in kernel mode, in 100 ns units</summary>
        public Int64 KernelTime { get; set; }

        /// <summary>Time spent in user mode, in 100 ns units</summary>
        public Int64 UserTime { get; set; }
    }
}

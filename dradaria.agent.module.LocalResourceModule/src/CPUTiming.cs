using System;

namespace dradaria.agent.module.LocalResourceModule
{
    /// <summary>Times one processor core has spent since boot, in 100 ns units. As on Windows, KernelTime includes IdleTime.</summary>
    internal struct CPUTiming
    {
        /// <summary>Time the core was idle</summary>
        public UInt64 IdleTime;

        /// <summary>Time the core ran in kernel mode, idle time included</summary>
        public UInt64 KernelTime;

        /// <summary>Time the core ran in user mode</summary>
        public UInt64 UserTime;
    }
}

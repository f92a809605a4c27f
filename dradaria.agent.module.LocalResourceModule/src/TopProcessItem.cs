using System;

namespace dradaria.agent.module.LocalResourceModule
{
    /// <summary>
    /// One process as the collector saw it in its latest sample: identity, memory, processor usage over the
    /// sampling period and its I/O counters now and at the start of that period.
    /// </summary>
    internal class TopProcessItem
    {
        /// <summary>Process name as WMI reports it, e.g. "notepad.exe"</summary>
        public string Name { get; set; }

        public Int64 ProcessID { get; set; }

        /// <summary>Owner as "DOMAIN\user"; empty when the owner cannot be read</summary>
        public string DomainUser { get; set; }

        /// <summary>Share of all processor time the process used in the sampling period, 0 to 100</summary>
        public double CpuUsagePercent { get; set; }

        /// <summary>Working set in KB</summary>
        public Int64 PhyMemoryConsumption { get; set; }

        /// <summary>Private committed memory in KB</summary>
        public Int64 VirMemoryConsumption { get; set; }

        /// <summary>Length of the sampling period in milliseconds</summary>
        public Int64 PeriodMiliseconds { get; set; }

        public Int64 ReadOperationCount { get; set; }
        public Int64 ReadOperationCountLast { get; set; }
        public Int64 WriteOperationCount { get; set; }
        public Int64 WriteOperationCountLast { get; set; }
        public Int64 OtherOperationCount { get; set; }
        public Int64 OtherOperationCountLast { get; set; }
        public Int64 ReadTransferCount { get; set; }
        public Int64 ReadTransferCountLast { get; set; }
        public Int64 WriteTransferCount { get; set; }
        public Int64 WriteTransferCountLast { get; set; }
        public Int64 OtherTransferCount { get; set; }
        public Int64 OtherTransferCountLast { get; set; }
    }
}

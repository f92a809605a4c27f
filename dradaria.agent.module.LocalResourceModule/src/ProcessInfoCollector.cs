/*
 * Samples this machine's processes and keeps one shared snapshot for all callers. Each public
 * query takes the lock and calls Refresh. Refresh reuses the last sample when it is younger than
 * SamplePeriod. Otherwise Sample joins WMI Win32_Process rows with NtQuerySystemInformation
 * counters by process id and turns the change in times since the previous sample into processor
 * shares. Owners are read only for the items a query returns, through the WMI objects kept from
 * the same sample.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.wmi.common;

namespace dradaria.agent.module.LocalResourceModule
{
    /// <summary>
    /// Samples the processes of this machine: names and memory from WMI Win32_Process, processor times and I/O
    /// counters from NtQuerySystemInformation. Processor shares and rates cover the period since the previous
    /// sample; the first use takes two samples SamplePeriod apart, and uses closer together than SamplePeriod
    /// share one sample.
    /// </summary>
    internal class ProcessInfoCollector
    {
        private const string KEY_CPU = "CPU";
        private const string KEY_MEMORY = "MEMORY";
        private const string DOT_EXE = ".exe";
        /// <summary>
        /// Win32_Process reports WorkingSetSize in bytes; Sample turns it into KB.
        /// </summary>
        private const string PROCESS_QUERY = "select ProcessId, Name, WorkingSetSize, PageFileUsage from Win32_Process";
        /// <summary>
        /// The minimum age of a sample before a query takes a new one, and the wait between the two
        /// samples of the first query.
        /// </summary>
        private static readonly TimeSpan SamplePeriod = TimeSpan.FromSeconds(1);
        /// <summary>
        /// A single instance, so every caller shares one set of previous counters and one sampling
        /// period.
        /// </summary>
        private static readonly ProcessInfoCollector m_Instance = new ProcessInfoCollector();

        private readonly AgentLog m_Logger;
        private readonly object m_Lock = new object();
        /// <summary>
        /// Counters of the previous sample by process id. It is null until the first Refresh, and
        /// Refresh uses that null to take the baseline sample.
        /// </summary>
        private Dictionary<long, IOAndCPUInformation> m_LastProcesses;
        private CPUTiming[] m_LastCpuTiming;
        private DateTime m_LastSampleTime;
        private List<TopProcessItem> m_Items = new List<TopProcessItem>();
        /// <summary>
        /// WMI objects of the current sample, kept so FillOwners can call GetOwner on them later.
        /// They are replaced together with m_Items.
        /// </summary>
        private Dictionary<long, ManagementObject> m_WmiProcesses = new Dictionary<long, ManagementObject>();
        private int m_TotalCPUUsage = -1;

        private ProcessInfoCollector()
        {
            m_Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(ProcessInfoCollector)));
        }

        public static ProcessInfoCollector Instance
        {
            get { return m_Instance; }
        }

        /// <summary>The n processes with the highest processor share (key "CPU") or the largest working set (key "MEMORY"), highest first</summary>
        public List<TopProcessItem> GetTopN(int n, string key)
        {
            lock (m_Lock)
            {
                // The lock is held through Refresh, including its sleep and WMI query, so
                // concurrent callers wait and then reuse the same sample.
                Refresh();
                // Copies the list but not its items: the same TopProcessItem objects stay in
                // m_Items, so an owner filled here is reused by later queries on this sample.
                List<TopProcessItem> items = new List<TopProcessItem>(m_Items);
                if (KEY_CPU.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    items.Sort((a, b) => b.CpuUsagePercent.CompareTo(a.CpuUsagePercent));
                }
                else if (KEY_MEMORY.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    items.Sort((a, b) => b.PhyMemoryConsumption.CompareTo(a.PhyMemoryConsumption));
                }
                else
                {
                    // An unknown key is rejected only after Refresh, so a bad call can still
                    // trigger sampling.
                    throw new ArgumentException("Unknown sort key: " + key, "key");
                }
                // A zero n returns an empty list; a negative n makes RemoveRange throw
                // ArgumentOutOfRangeException.
                if (items.Count > n)
                {
                    items.RemoveRange(n, items.Count - n);
                }
                // Owners are looked up only for the items that are returned, because GetOwner is a
                // WMI method call per process.
                FillOwners(items);
                return items;
            }
        }

        /// <summary>Processor usage of the whole machine over the sampling period, 0 to 100; -1 when the processor times cannot be read</summary>
        public int GetTotalCPUUsage()
        {
            lock (m_Lock)
            {
                Refresh();
                return m_TotalCPUUsage;
            }
        }

        /// <summary>All processes whose name, lower case and without ".exe", equals processName</summary>
        public List<TopProcessItem> GetProcessItems(string processName)
        {
            lock (m_Lock)
            {
                Refresh();
                // processName is compared as given, so it must already be lower case without
                // ".exe". For example, "svchost" matches "svchost.exe" and "SvcHost.EXE".
                List<TopProcessItem> items = m_Items.FindAll(item => BaseName(item.Name) == processName);
                FillOwners(items);
                return items;
            }
        }

        private static string BaseName(string name)
        {
            string baseName = (name ?? string.Empty).ToLower();
            if (baseName.EndsWith(DOT_EXE))
            {
                baseName = baseName.Remove(baseName.Length - DOT_EXE.Length);
            }
            return baseName;
        }

        private void Refresh()
        {
            // UtcNow is used for sample ages, so local clock shifts such as daylight saving do not
            // change them.
            if (m_LastProcesses != null && DateTime.UtcNow - m_LastSampleTime < SamplePeriod)
            {
                return;
            }
            if (m_LastProcesses == null)
            {
                // The first query has no previous counters. It takes a baseline sample, sleeps one
                // SamplePeriod, and then samples again, so the first call takes at least a second.
                m_LastProcesses = ReadProcessTimes();
                m_LastCpuTiming = ReadCpuTiming();
                m_LastSampleTime = DateTime.UtcNow;
                Thread.Sleep(SamplePeriod);
            }
            Sample();
        }

        private void Sample()
        {
            Dictionary<long, IOAndCPUInformation> processes = ReadProcessTimes();
            CPUTiming[] cpuTiming = ReadCpuTiming();
            DateTime sampleTime = DateTime.UtcNow;
            // The wall-clock length of the period, stored on each item so callers can turn the
            // Last/current counter pairs into rates.
            long periodMiliseconds = (long)(sampleTime - m_LastSampleTime).TotalMilliseconds;

            // Processor time the cores had in the period (kernel time includes idle time), and the part spent idle.
            double available = 0;
            double idle = 0;
            // When there are no previous core times or the core count changed, available stays 0.
            // The total then becomes -1 and no item gets a processor share.
            if (m_LastCpuTiming != null && m_LastCpuTiming.Length == cpuTiming.Length)
            {
                for (int i = 0; i < cpuTiming.Length; i++)
                {
                    // Kernel time already includes idle time, so kernel plus user is all the time
                    // the cores had. For example, two cores each with a kernel delta of 10,000,000
                    // (6,000,000 of it idle) and a user delta of 2,000,000 give available
                    // 24,000,000 and idle 12,000,000.
                    available += (double)(cpuTiming[i].KernelTime - m_LastCpuTiming[i].KernelTime) + (double)(cpuTiming[i].UserTime - m_LastCpuTiming[i].UserTime);
                    idle += (double)(cpuTiming[i].IdleTime - m_LastCpuTiming[i].IdleTime);
                }
            }

            List<TopProcessItem> items = new List<TopProcessItem>();
            Dictionary<long, ManagementObject> wmiProcesses = new Dictionary<long, ManagementObject>();
            // A new local connection is opened for each sample and closed in the finally block. If
            // the query throws, the previous snapshot and baseline are kept, so the next period
            // starts from the older sample.
            WMIConnection wmiConnection = new WMIConnection("127.0.0.1", @"root\cimv2");
            try
            {
                WQLCommand cmd = new WQLCommand(wmiConnection);
                using (ManagementObjectCollection wmiClassInstances = cmd.ExecuteWQL(PROCESS_QUERY))
                {
                    foreach (ManagementObject process in wmiClassInstances)
                    {
                        TopProcessItem item = new TopProcessItem();
                        item.ProcessID = Convert.ToInt64(process["ProcessId"]);
                        item.Name = Convert.ToString(process["Name"]);
                        item.PhyMemoryConsumption = Convert.ToInt64(process["WorkingSetSize"]) / 1024;
                        item.VirMemoryConsumption = Convert.ToInt64(process["PageFileUsage"]);
                        item.PeriodMiliseconds = periodMiliseconds;

                        IOAndCPUInformation now;
                        // A process listed by WMI but absent from the NtQuerySystemInformation
                        // read keeps no processor share and no I/O counters.
                        if (processes.TryGetValue(item.ProcessID, out now))
                        {
                            IOAndCPUInformation last;
                            // A process missing from the previous sample, or whose times went down (its id was reused),
                            // started within the period: all of its counters belong to the period.
                            if (!m_LastProcesses.TryGetValue(item.ProcessID, out last) || now.KernelTime + now.UserTime < last.KernelTime + last.UserTime)
                            {
                                // An empty baseline has all counters at 0, so the period is
                                // charged with everything the process has done since it started.
                                last = new IOAndCPUInformation();
                            }
                            if (available > 0)
                            {
                                // This is the share of all cores together: 3,000,000 units of
                                // process time against available 24,000,000 gives 12.5. It is
                                // capped at 100 because the process and core times are read at
                                // slightly different moments.
                                item.CpuUsagePercent = Math.Min(100.0, (now.KernelTime + now.UserTime - last.KernelTime - last.UserTime) * 100.0 / available);
                            }
                            // Both the current and previous counters are stored rather than a
                            // difference, leaving rate arithmetic to the consumer.
                            item.ReadOperationCount = now.ReadOperationCount;
                            item.ReadOperationCountLast = last.ReadOperationCount;
                            item.WriteOperationCount = now.WriteOperationCount;
                            item.WriteOperationCountLast = last.WriteOperationCount;
                            item.OtherOperationCount = now.OtherOperationCount;
                            item.OtherOperationCountLast = last.OtherOperationCount;
                            item.ReadTransferCount = now.ReadTransferCount;
                            item.ReadTransferCountLast = last.ReadTransferCount;
                            item.WriteTransferCount = now.WriteTransferCount;
                            item.WriteTransferCountLast = last.WriteTransferCount;
                            item.OtherTransferCount = now.OtherTransferCount;
                            item.OtherTransferCountLast = last.OtherTransferCount;
                        }
                        items.Add(item);
                        wmiProcesses[item.ProcessID] = process;
                    }
                }
            }
            finally
            {
                wmiConnection.Disconnect();
            }

            m_Items = items;
            m_WmiProcesses = wmiProcesses;
            // With the example above, (24,000,000 - 12,000,000) * 100 / 24,000,000 gives 50.
            m_TotalCPUUsage = available > 0 ? (int)Math.Round((available - idle) * 100.0 / available) : -1;
            // The current counters become the baseline for the next sample only after the whole
            // sample has succeeded.
            m_LastProcesses = processes;
            m_LastCpuTiming = cpuTiming;
            m_LastSampleTime = sampleTime;
            if (m_Logger.IsDebugEnabled)
            {
                m_Logger.DebugFormat("Sampled {0} processes over {1} ms, total CPU usage {2}", items.Count, periodMiliseconds, m_TotalCPUUsage);
            }
        }

        private Dictionary<long, IOAndCPUInformation> ReadProcessTimes()
        {
            Dictionary<long, IOAndCPUInformation> processes = new Dictionary<long, IOAndCPUInformation>();
            foreach (IOAndCPUInformation info in new NTQuerySystemInfo(m_Logger).GetProcessesIOAndCPU())
            {
                // Duplicate process ids keep the last entry read.
                processes[info.ProcessID] = info;
            }
            return processes;
        }

        private CPUTiming[] ReadCpuTiming()
        {
            uint cores = NTQuerySystemInfo.GetNumberOfCores();
            CPUTiming[] cpuTiming = new CPUTiming[cores];
            // With zero cores an empty array is returned. Two empty arrays compare equal in length
            // but add nothing, so the total still comes out as -1.
            if (cores > 0)
            {
                new NTQuerySystemInfo(m_Logger).GetCpuTiming(ref cpuTiming, cores);
            }
            return cpuTiming;
        }

        /// <summary>Sets DomainUser ("DOMAIN\user") of the items from Win32_Process.GetOwner; it stays empty when the owner cannot be read</summary>
        private void FillOwners(List<TopProcessItem> items)
        {
            foreach (TopProcessItem item in items)
            {
                ManagementObject process;
                // DomainUser is non-null once it has been tried for this sample's item, so each
                // owner is read at most once per sample.
                if (item.DomainUser != null || !m_WmiProcesses.TryGetValue(item.ProcessID, out process))
                {
                    continue;
                }
                // It is set to empty before the call, so a failing GetOwner is not retried on
                // later queries for the same sample.
                item.DomainUser = string.Empty;
                try
                {
                    string[] owner = new string[2];
                    // GetOwner fills the user into the first argument and the domain into the
                    // second. A return value of 0 means success.
                    if (Convert.ToInt32(process.InvokeMethod("GetOwner", owner)) == 0)
                    {
                        // If the domain is empty, only the user name is kept, with no leading
                        // backslash.
                        item.DomainUser = string.IsNullOrEmpty(owner[1]) ? owner[0] : owner[1] + "\\" + owner[0];
                    }
                }
                catch (Exception ex)
                {
                    if (m_Logger.IsWarnEnabled)
                    {
                        m_Logger.WarnFormat("Owner of process {0} cannot be read: {1}", item.ProcessID, ex.Message);
                    }
                }
            }
        }
    }
}

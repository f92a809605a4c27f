/*
 * Collects CPU, memory, disk and process figures for the local machine in answer to a task
 * request, and returns them as named string values in a DTOResponse. Execute reads the task and
 * service IDs from the request's parameter table, checks the parameters that service needs, and
 * hands off to one collector per service ID. Each collector builds a single T_Data whose Cooked
 * array holds ScanDetail/CookedData pairs. The CPU, memory top-N and process collectors read the
 * shared ProcessInfoCollector singleton under one static lock. Failures become error responses
 * whose message starts with a numeric code: 102 for bad parameters, 205 for an unknown volume and
 * 201 for anything else.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.wmi.common;
using dradaria.agent.module.LocalResourceModule;

namespace dradaria.agent.module.LocalResourceModule {
    public class LocalResource : NBaseModule {
        /// <summary>
        /// The COOKED_ values are the ScanDetail names placed on each result entry, so renaming one
        /// changes the key the receiver sees for that figure.
        /// </summary>
        private static readonly string COOKED_CPU_USAGE = "CPU_USAGE";
        private static readonly string COOKED_MEMORY_PHYSICALTOTAL = "MEMORY_PHYSICALTOTAL";
        private static readonly string COOKED_MEMORY_PHYSICALUSED = "MEMORY_PHYSICALUSED";
        private static readonly string COOKED_MEMORY_PHYSICALFREE = "MEMORY_PHYSICALFREE";
        private static readonly string COOKED_MEMORY_PHYSICALUSAGE = "MEMORY_PHYSICALUSAGE";
        private static readonly string COOKED_MEMORY_VIRTUALTOTAL = "MEMORY_VIRTUALTOTAL";
        private static readonly string COOKED_MEMORY_VIRTUALUSED = "MEMORY_VIRTUALUSED";
        private static readonly string COOKED_MEMORY_VIRTUALFREE = "MEMORY_VIRTUALFREE";
        private static readonly string COOKED_MEMORY_VIRTUALUSAGE = "MEMORY_VIRTUALUSAGE";
        private static readonly string COOKED_PROCESS_STATUS = "PROCESS_STATUS";
        private static readonly string COOKED_PROCESS_COUNT = "PROCESS_COUNT";
        private static readonly string COOKED_DISK_TOTAL = "DISK_TOTAL";
        private static readonly string COOKED_DISK_USED = "DISK_USED";
        private static readonly string COOKED_DISK_FREE = "DISK_FREE";
        private static readonly string COOKED_DISK_USAGE = "DISK_USAGE";
        private static readonly string COOKED_MEMORY_TOPN = "MEMORY_TOPN";
        private static readonly string COOKED_PROCESS_USER_NAME = "PROCESS_USER_NAME";
        private static readonly string COOKED_PROCESS_PID = "PROCESS_PID";
        private static readonly string COOKED_PROCESS_MEMORY_PHYSICAL = "PROCESS_MEMORY_PHYSICAL";
        private static readonly string COOKED_PROCESS_MEMORY_VIRTUAL = "PROCESS_MEMORY_VIRTUAL";
        private static readonly string COOKED_PROCESS_CPU_USAGE = "PROCESS_CPU_USAGE";
        private static readonly string COOKED_PROCESS_TRANSFER_IO_READ = "PROCESS_TRANSFER_IO_READ";
        private static readonly string COOKED_PROCESS_TRANSFER_IO_WRITE = "PROCESS_TRANSFER_IO_WRITE";
        private static readonly string COOKED_PROCESS_TRANSFER_IO_OTHER = "PROCESS_TRANSFER_IO_OTHER";
        private static readonly string COOKED_PROCESS_OPERATIONS_IO_READ = "PROCESS_OPERATIONS_IO_READ";
        private static readonly string COOKED_PROCESS_OPERATIONS_IO_WRITE = "PROCESS_OPERATIONS_IO_WRITE";
        private static readonly string COOKED_PROCESS_OPERATIONS_IO_OTHER = "PROCESS_OPERATIONS_IO_OTHER";
        /// <summary>
        /// Metric selector passed to ProcessInfoCollector.GetTopN so that the CPU service gets
        /// processes ranked for CPU.
        /// </summary>
        private const string KEY_CPU = "CPU";
        /// <summary>
        /// Parameter-table key holding the volume name that the disk service (113) requires.
        /// </summary>
        private const string KEY_DISK = "volume";
        /// <summary>
        /// Parameter-table key holding the process name that the process service (118) requires.
        /// </summary>
        private const string KEY_PROCESS = "process_name";
        /// <summary>
        /// Suffix removed from a requested process name before lookup, so "app.exe" and "app" ask
        /// for the same process.
        /// </summary>
        private const string DOT_EXE = ".exe";
        /// <summary>
        /// Static, so it is shared by every LocalResource instance; it serializes all calls into
        /// ProcessInfoCollector made from the CPU, memory and process collectors.
        /// </summary>
        private static object m_LockObj = new object();

        public LocalResource() {
            // Sets the module name held by the NBaseModule base class to this module's DLL file
            // name.
            this.moduleName = "LocalResourceModule.dll";
        }

        /// <summary>
        /// Entry point for a task: dispatches on the trimmed service ID and turns every exception
        /// into an error DTOResponse rather than letting it propagate.
        /// </summary>
        public override DTOResponse Execute(DTORequest taskParmeter) {
            DTOResponse dTOResponse = null;
            String currentTimeString = null;
            // Starts as an empty string so that an error response built before the task ID is read
            // still has a value for its ID.
            String taskID = "";
            try {
                currentTimeString = Utility.GetCurrentTimeString();
                Hashtable taskParameter = taskParmeter.getTaskParameter();
                // A missing TASK_ID or SERVICE_ID entry makes ToString throw a
                // NullReferenceException, which the last catch turns into a "201" response.
                taskID = taskParameter[Keys.TASK_ID].ToString();
                String serviceID = taskParameter[Keys.SERVICE_ID].ToString();
                // An empty service ID is reported through GenericException, which maps to code
                // 201.
                if (string.IsNullOrEmpty(serviceID) && (serviceID.Trim().Length < 1)) {
                    throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_LOC_001"));
                }
                // Trimmed so that an ID such as " 113 " still matches its case.
                switch (serviceID.Trim()) {
                    case "111": {
                            // CPU Service
                            ValidateParameters("111", taskParameter);
                            dTOResponse = GetCPUData(taskParameter);
                            break;
                        }
                    case "112": {
                            // Memory Service
                            ValidateParameters("112", taskParameter);
                            dTOResponse = GetMemoryData(taskParameter);
                            break;
                        }
                    case "113": {
                            // Disk Service
                            ValidateParameters("113", taskParameter);
                            dTOResponse = GetDiskData(taskParameter);
                            break;
                        }
                    case "118": {
                            // Process Service
                            ValidateParameters("118", taskParameter);
                            dTOResponse = GetProcessData(taskParameter);
                            break;
                        }
                    // Any service ID other than 111, 112, 113 or 118 is answered with CPU data,
                    // without validating parameters.
                    default: {
                            // default case
                            dTOResponse = GetCPUData(taskParameter);
                            break;
                        }
                }
            }
            catch (InvalidParameterException ipex) {
                if (Logger.IsErrorEnabled) {
                    Logger.Error(ipex.Message);
                }
                // Parameter problems raised by ValidateParameters get code 102, so the receiver
                // can tell them from collection failures.
                dTOResponse = new DTOResponse(taskID, currentTimeString, ("102 " + ipex.Message));
            }
            catch (GenericException gex) {
                if (Logger.IsErrorEnabled) {
                    Logger.Error(gex.Message);
                }
                // GenericException is caught ahead of the general Exception clause so it gets its
                // own handler, although both produce code 201 followed by the message.
                dTOResponse = new DTOResponse(taskID, currentTimeString, ("201 " + gex.Message));
            }
            catch (Exception ex) {
                if (Logger.IsErrorEnabled) {
                    Logger.Error(ex.Message);
                }
                dTOResponse = new DTOResponse(taskID, currentTimeString, ("201 " + ex.Message));
            }
            return dTOResponse;
        }

        /// <summary>
        /// To Validate the Input Parameters
        /// </summary>
        /// <param name="strServiceID">Service ID of Module</param>
        /// <param name="t">Hash table containing parameter information</param>
        private bool ValidateParameters(String strServiceID, Hashtable t) {
            // Returns true for 111 and 112, and true for 113 or 118 when the required value is
            // non-blank. Any other ID returns false. A missing or blank required value throws
            // InvalidParameterException instead of returning false.
            bool isValid = false;
            object value = null;
            switch (strServiceID) {
                case "111": {
                        // CPU: No parameters to Check
                        isValid = true;
                        break;
                    }
                case "112": {
                        // Memory: No parameters to Check
                        isValid = true;
                        break;
                    }
                case "113": {
                        // Disk
                        string Property = null;
                        // A value that is not a string makes the cast below throw
                        // InvalidCastException, which Execute reports as 201 rather than 102.
                        value = t[KEY_DISK];
                        if (value != null) {
                            Property = (String)value;
                            Property = Property.Trim();
                            if (Property.Trim().Length >= 1) {
                                isValid = true;
                            }
                            else {
                                // Both the blank-value case and the missing-key case raise the
                                // same AG_ERR_LOC_003 message.
                                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_LOC_003"));
                            }
                        }
                        else {
                            throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_LOC_003"));
                        }
                        break;
                    }
                case "118": {
                        // process
                        string Process = null;
                        // Same checks as for the disk volume, but with the process_name key and
                        // message AG_ERR_LOC_004.
                        value = t[KEY_PROCESS];
                        if (value != null) {
                            Process = (String)value;
                            Process = Process.Trim();
                            if (Process.Trim().Length >= 1) {
                                isValid = true;
                            }
                            else {
                                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_LOC_004"));
                            }
                        }
                        else {
                            throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_LOC_004"));
                        }
                        break;
                    }
            }
            return isValid;
        }

        /// <summary>
        /// Builds the CPU response: up to five top CPU processes, with four entries each, followed
        /// by the overall CPU_USAGE entry. The whole body runs inside the shared lock.
        /// </summary>
        private DTOResponse GetCPUData(Hashtable t) {
            DTOResponse dTOResponse = null;
            String taskID = t[Keys.TASK_ID].ToString();
            String currentTimeString = Utility.GetCurrentTimeString();
            // Held for the whole method, including building the response, so the top-N list and
            // the total come from the collector without another caller interleaving.
            lock (m_LockObj) {
                try {
                    String CookedData = "";

                    List<T_Cooked> lstCooked = new List<T_Cooked>();
                    try {
                        // Asks for six items so that five can remain after the entry with
                        // ProcessID 0 is skipped below.
                        List<TopProcessItem> topNProcess = ProcessInfoCollector.Instance.GetTopN(6, KEY_CPU);
                        // A negative total leaves CookedData empty, so the CPU_USAGE entry is
                        // omitted. If GetTopN throws, this line never runs and the entry is
                        // omitted too.
                        int totalCPUUsage = ProcessInfoCollector.Instance.GetTotalCPUUsage();
                        if (totalCPUUsage >= 0)
                            CookedData = totalCPUUsage.ToString();

                        String scanDetailNameBase = "TOP5_CPU_PROCESS";
                        String pidScanDetailNameBase = "TOP5_PID_PROCESS";
                        String userNameScanDetailNameBase = "TOP5_USER_PROCESS";
                        String cpuUsageScanDetailNameBase = "TOP5_CPU_USAGE";

                        // A null or empty list produces no TOP5_ entries; the response can still
                        // carry CPU_USAGE.
                        if (topNProcess != null && topNProcess.Count > 0) {
                            int indexPlus = 1;
                            foreach (TopProcessItem process in topNProcess) {
                                // Entries with ProcessID 0 are skipped and do not consume an
                                // index, so the numbering stays 1 to 5 with no gaps.
                                if (process.ProcessID != 0) {
                                    if (Logger.IsDebugEnabled) {
                                        Logger.DebugFormat("Name : {0} (PID:{1}) , CPUUsage: {2}, UserName: {3}", process.Name, process.ProcessID, process.CpuUsagePercent, process.DomainUser);
                                    }

                                    // The int cast drops any fractional part, so 12.9 percent is
                                    // reported as "12".
                                    int cpuPercentValue = (int)process.CpuUsagePercent;
                                    // indexPlus counts only entries already added, so the sixth
                                    // qualifying process stops the loop. With six non-zero PIDs
                                    // returned, suffixes 1 to 5 are used and the last is dropped.
                                    if (indexPlus >= 6) break; //just need the 1st 5 top processes

                                    T_Cooked cooked = new T_Cooked();
                                    // Suffixing the index gives names such as TOP5_CPU_PROCESS1,
                                    // and the same index ties together the name, PID, user and
                                    // usage entries of one process.
                                    cooked.ScanDetail = string.Format("{0}{1}", scanDetailNameBase, indexPlus);
                                    cooked.CookedData = process.Name;
                                    lstCooked.Add(cooked);

                                    cooked = new T_Cooked();
                                    cooked.ScanDetail = string.Format("{0}{1}", pidScanDetailNameBase, indexPlus);
                                    cooked.CookedData = process.ProcessID.ToString();
                                    lstCooked.Add(cooked);

                                    cooked = new T_Cooked();
                                    cooked.ScanDetail = string.Format("{0}{1}", userNameScanDetailNameBase, indexPlus);
                                    cooked.CookedData = process.DomainUser;
                                    lstCooked.Add(cooked);

                                    cooked = new T_Cooked();
                                    cooked.ScanDetail = string.Format("{0}{1}", cpuUsageScanDetailNameBase, indexPlus);
                                    cooked.CookedData = cpuPercentValue.ToString();
                                    lstCooked.Add(cooked);

                                    indexPlus++;
                                }
                            }
                        }
                    }
                    catch (Exception ex) {
                        if (Logger.IsErrorEnabled) {
                            Logger.ErrorFormat("GetTopN Process (CPU Service): Exception: {0}", ex);
                        }
                    }

                    // Writes the CPU figure back into the caller's parameter table; when no total
                    // was obtained, it writes an empty string.
                    t["PreviousValue"] = CookedData;
                    T_Data oData = null;
                    oData = new T_Data();
                    // A non-numeric task ID throws FormatException here, and the outer catch turns
                    // it into a 201 response.
                    oData.TaskID = int.Parse(t[Keys.TASK_ID].ToString());
                    oData.LocalScanTime = Utility.GetCurrentTimeString();

                    // CPU_USAGE is appended after the per-process entries, so it is always the
                    // last entry when present.
                    if (CookedData.Length > 0) {
                        T_Cooked cooked = new T_Cooked();
                        cooked.ScanDetail = COOKED_CPU_USAGE;
                        cooked.CookedData = CookedData;
                        lstCooked.Add(cooked);
                    }

                    oData.Cooked = lstCooked.ToArray();
                    T_Data[] oDatas = new T_Data[] { oData };
                    dTOResponse = new DTOResponse(oDatas);
                }
                catch (Exception ex) {
                    if (Logger.IsErrorEnabled) {
                        Logger.Error(ex);
                    }
                    dTOResponse = new DTOResponse(taskID, currentTimeString, ("201 " + ex.Message));
                }
            }
            return dTOResponse;
        }

        /// <summary>
        /// Builds the memory response by reading OS memory totals through WMI, falling back to the
        /// pinvoke helper. Usage percentages are derived from those totals, and the top five memory
        /// consumers are prepended to the eight total entries.
        /// </summary>
        private DTOResponse GetMemoryData(Hashtable t) {
            DTOResponse dTOResponse = null;
            String taskID = t[Keys.TASK_ID].ToString();
            String currentTimeString = Utility.GetCurrentTimeString();
            // Becomes true only when the WMI path completes; it decides whether the pinvoke
            // fallback runs.
            bool getMemDetailsSuccess = false;
            try {
                double MemoryPhysicalTotal = 0;
                double MemoryPhysicalFree = 0;
                double MemoryPhysicalUsed = 0;
                double MemoryPhysicalUsage = 0;

                double MemoryVirtualTotal = 0;
                double MemoryVirtualFree = 0;
                double MemoryVirtualUsed = 0;
                double MemoryVirtualUsage = 0;

                WMIConnection wmiManager = null;
                PinvokeGlobalMemStatEx memoryInfo = null;

                // Try and get the memory info via WMI
                try {
                    if (Logger.IsDebugEnabled) {
                        Logger.DebugFormat("Attempting with WMI.");
                    }

                    // Connects to the local WMI root\cimv2 namespace. The finally block
                    // disconnects whether the query succeeds or fails.
                    wmiManager = new WMIConnection("127.0.0.1", @"root\cimv2");
                    WQLCommand cmd = new WQLCommand(wmiManager);

                    string query = "select * from CIM_OperatingSystem";
                    using (ManagementObjectCollection wmiClassInstances = cmd.ExecuteWQL(query)) {
                        // Only the first CIM_OperatingSystem instance is read; the break leaves
                        // the loop after it.
                        foreach (ManagementObject pObject in wmiClassInstances) {
                            double tmp = 0;

                            // CIM_OperatingSystem reports these sizes in kilobytes. A value that
                            // fails to parse yields 0. A null property makes ToString throw, which
                            // sends control to the fallback.
                            double.TryParse(pObject["TotalVirtualMemorySize"].ToString(), out tmp);
                            MemoryVirtualTotal = tmp;

                            double.TryParse(pObject["FreeVirtualMemory"].ToString(), out tmp);
                            MemoryVirtualFree = tmp;

                            double.TryParse(pObject["TotalVisibleMemorySize"].ToString(), out tmp);
                            MemoryPhysicalTotal = tmp;

                            double.TryParse(pObject["FreePhysicalMemory"].ToString(), out tmp);
                            MemoryPhysicalFree = tmp;

                            break;
                        }
                    }

                    MemoryVirtualUsed = MemoryVirtualTotal - MemoryVirtualFree;
                    // Rounded to a whole percent with Math.Round's default midpoint-to-even rule,
                    // so 62.5 becomes 62. Total 8,000,000 and free 2,000,000 give used 6,000,000
                    // and usage 75.
                    MemoryVirtualUsage = Math.Round(((MemoryVirtualUsed / MemoryVirtualTotal) * 100), 0);

                    MemoryPhysicalUsed = MemoryPhysicalTotal - MemoryPhysicalFree;
                    MemoryPhysicalUsage = Math.Round(((MemoryPhysicalUsed / MemoryPhysicalTotal) * 100), 0);

                    // Reached even when the totals are 0; the double division then gives NaN or
                    // infinity rather than throwing, so zero totals do not trigger the fallback.
                    getMemDetailsSuccess = true;
                }
                catch (Exception ex) {
                    if (Logger.IsErrorEnabled) {
                        Logger.ErrorFormat("Error querying virtual memory with WMI: {0}", ex.ToString());
                    }
                }
                finally {
                    if (wmiManager != null) wmiManager.Disconnect();
                }

                // The fallback overwrites all eight values. If it also fails, whatever was
                // assigned before the failure is kept, which is zeros when nothing was assigned.
                if (!getMemDetailsSuccess) {
                    // Try and get the memory info with pinvoke
                    try {
                        if (Logger.IsDebugEnabled) {
                            Logger.DebugFormat("Attempting with pinvoke.");
                        }

                        memoryInfo = new PinvokeGlobalMemStatEx();
                        // Takes total and available figures for physical and virtual memory from
                        // the MEMORYSTATUSEX structure returned by the helper, as they are.
                        PinvokeGlobalMemStatEx.MEMORYSTATUSEX memInfo = memoryInfo.GetMemDetails();

                        MemoryPhysicalTotal = memInfo.ullTotalPhys;
                        MemoryPhysicalFree = memInfo.ullAvailPhys;
                        MemoryPhysicalUsed = MemoryPhysicalTotal - MemoryPhysicalFree;
                        MemoryPhysicalUsage = Math.Round(((MemoryPhysicalUsed / MemoryPhysicalTotal) * 100), 0);

                        MemoryVirtualTotal = memInfo.ullTotalVirtual;
                        MemoryVirtualFree = memInfo.ullAvailVirtual;
                        MemoryVirtualUsed = MemoryVirtualTotal - MemoryVirtualFree;
                        MemoryVirtualUsage = Math.Round(((MemoryVirtualUsed / MemoryVirtualTotal) * 100), 0);
                    }
                    catch (Exception ex) {
                        if (Logger.IsErrorEnabled) {
                            Logger.ErrorFormat("Error querying virtual memory with pinvoke: {0}", ex.ToString());
                        }
                    }
                    finally {
                        memoryInfo = null;
                    }
                }

                // Note: windows looks strangely at pagefile
                // +) VirtualTotal includes pagefile size
                // +) VirtualFree does not include pagefile free space
                // So we adjust the virtual free, and adjust the prior calcs slightly
                if (MemoryVirtualTotal < MemoryPhysicalTotal) {
                    if (Logger.IsDebugEnabled) {
                        Logger.DebugFormat("VirtualTotal is pagefile - adjusting: VirtualTotal:{0} VirtualAvailable:{1}", MemoryVirtualTotal, MemoryVirtualFree);
                    }

                    MemoryVirtualTotal += MemoryPhysicalTotal;
                    MemoryVirtualFree += MemoryPhysicalFree;

                    MemoryVirtualUsed = MemoryVirtualTotal - MemoryVirtualFree;
                    MemoryVirtualUsage = Math.Round(((MemoryVirtualUsed / MemoryVirtualTotal) * 100), 0);
                }

                // Return the collected memory information
                List<T_Cooked> lstCooked = new List<T_Cooked>();

                // Only the top-N query is under the shared lock; the memory totals above are
                // gathered without it.
                lock (m_LockObj) {
                    try {
                        // Unlike the CPU service, there is no ProcessID filter or count cap here,
                        // so every returned item adds five entries, numbered from 1.
                        List<TopProcessItem> topNProcess = ProcessInfoCollector.Instance.GetTopN(5, "MEMORY");
                        String processScanDetailNameBase = "MEMORY_PROCESS";
                        String physicalScanDetailNameBase = "MEMORY_PHYSICAL";
                        String virtualScanDetailNameBase = "MEMORY_VIRTUAL";
                        String pidScanDetailNameBase = "MEMORY_PROCESS_PID";
                        String userScanDetailNameBase = "MEMORY_PROCESS_USER";

                        if (topNProcess != null && topNProcess.Count > 0) {
                            int indexPlus = 1;
                            foreach (TopProcessItem process in topNProcess) {
                                if (Logger.IsDebugEnabled) {
                                    Logger.DebugFormat("Name :{0}(PID:{1}, User Name:{2}) , VirMemoryInUse : {3}, PhyMemoryInUse : {4}", process.Name, process.ProcessID, process.DomainUser, process.VirMemoryConsumption, process.PhyMemoryConsumption);
                                }

                                T_Cooked cooked = new T_Cooked();
                                cooked.ScanDetail = string.Format("{0}{1}", processScanDetailNameBase, indexPlus);
                                cooked.CookedData = process.Name;
                                lstCooked.Add(cooked);

                                cooked = new T_Cooked();
                                cooked.ScanDetail = string.Format("{0}{1}", pidScanDetailNameBase, indexPlus);
                                // The "g" format writes the value in general numeric form, the
                                // same format used for the totals further down.
                                cooked.CookedData = process.ProcessID.ToString("g");
                                lstCooked.Add(cooked);

                                cooked = new T_Cooked();
                                cooked.ScanDetail = string.Format("{0}{1}", userScanDetailNameBase, indexPlus);
                                cooked.CookedData = process.DomainUser;
                                lstCooked.Add(cooked);

                                cooked = new T_Cooked();
                                cooked.ScanDetail = string.Format("{0}{1}", physicalScanDetailNameBase, indexPlus);
                                cooked.CookedData = process.PhyMemoryConsumption.ToString("g");
                                lstCooked.Add(cooked);

                                cooked = new T_Cooked();
                                cooked.ScanDetail = string.Format("{0}{1}", virtualScanDetailNameBase, indexPlus);
                                cooked.CookedData = process.VirMemoryConsumption.ToString("g");
                                lstCooked.Add(cooked);

                                indexPlus++;
                            }
                        }
                    }
                    catch (Exception ex) {
                        if (Logger.IsErrorEnabled) {
                            Logger.ErrorFormat("GetTopN Process (Memory Service): Exception: {0}", ex);
                        }
                    }
                }

                if (Logger.IsDebugEnabled) {
                    Logger.DebugFormat("Total Virtual Memory Allocated  : {0}", MemoryVirtualTotal);
                    Logger.DebugFormat("Total Virtual Memory Available  : {0}", MemoryVirtualFree);
                    Logger.DebugFormat("Total Virtual Memory Used       : {0}", MemoryVirtualUsed);
                    Logger.DebugFormat("Virtual Memory Usage Percentage : {0}", MemoryVirtualUsage);
                    Logger.DebugFormat("Total Physical Memory           : {0}", MemoryPhysicalTotal);
                    Logger.DebugFormat("Total Physical Memory Available : {0}", MemoryPhysicalFree);
                    Logger.DebugFormat("Total Physical Memory Used      : {0}", MemoryPhysicalUsed);
                    Logger.DebugFormat("Physical Memory Usage Percentage: {0}", MemoryPhysicalUsage);
                }

                T_Data oData = null;
                oData = new T_Data();
                // A non-numeric task ID throws here and the outer catch produces a 201 response.
                oData.TaskID = int.Parse(taskID);
                oData.LocalScanTime = Utility.GetCurrentTimeString();

                T_Cooked aCooked = new T_Cooked();
                aCooked.ScanDetail = COOKED_MEMORY_PHYSICALTOTAL;
                // The eight total entries follow the per-process entries in a fixed order:
                // physical total, used, free, usage, then the same four for virtual memory.
                aCooked.CookedData = MemoryPhysicalTotal.ToString("g");
                lstCooked.Add(aCooked);

                aCooked = new T_Cooked();
                aCooked.ScanDetail = COOKED_MEMORY_PHYSICALUSED;
                aCooked.CookedData = MemoryPhysicalUsed.ToString("g");
                lstCooked.Add(aCooked);

                aCooked = new T_Cooked();
                aCooked.ScanDetail = COOKED_MEMORY_PHYSICALFREE;
                aCooked.CookedData = MemoryPhysicalFree.ToString("g");
                lstCooked.Add(aCooked);

                aCooked = new T_Cooked();
                aCooked.ScanDetail = COOKED_MEMORY_PHYSICALUSAGE;
                aCooked.CookedData = MemoryPhysicalUsage.ToString("g");
                lstCooked.Add(aCooked);

                aCooked = new T_Cooked();
                aCooked.ScanDetail = COOKED_MEMORY_VIRTUALTOTAL;
                aCooked.CookedData = MemoryVirtualTotal.ToString("g");
                lstCooked.Add(aCooked);

                aCooked = new T_Cooked();
                aCooked.ScanDetail = COOKED_MEMORY_VIRTUALUSED;
                aCooked.CookedData = MemoryVirtualUsed.ToString("g");
                lstCooked.Add(aCooked);

                aCooked = new T_Cooked();
                aCooked.ScanDetail = COOKED_MEMORY_VIRTUALFREE;
                aCooked.CookedData = MemoryVirtualFree.ToString("g");
                lstCooked.Add(aCooked);

                aCooked = new T_Cooked();
                aCooked.ScanDetail = COOKED_MEMORY_VIRTUALUSAGE;
                aCooked.CookedData = MemoryVirtualUsage.ToString("g");
                lstCooked.Add(aCooked);

                oData.Cooked = lstCooked.ToArray();
                T_Data[] oDatas = new T_Data[] { oData };
                dTOResponse = new DTOResponse(oDatas);
            }
            catch (Exception ex) {
                if (Logger.IsErrorEnabled) {
                    Logger.Error(ex);
                }
                dTOResponse = new DTOResponse(taskID, currentTimeString, ("201 " + ex.Message));
            }
            return dTOResponse;
        }

        /// <summary>
        /// Reports size, used, free and percent used for the drive matching the requested volume
        /// name, or a 205 response when no drive matches.
        /// </summary>
        private DTOResponse GetDiskData(Hashtable t) {
            DTOResponse dTOResponse = null;
            String taskID = t[Keys.TASK_ID].ToString();
            double DiskTotalKB = 0;
            double DiskFreeKB = 0;
            double DiskPercentUsed = 0;
            double DiskSpaceUsedKB = 0;
            string diskName = "";
            string currentTimeString = Utility.GetCurrentTimeString();
            try {
                // Normalization example: the value "c:\" in quotes becomes C: after the quotes are
                // blanked and trimmed, the result is upper-cased and backslashes are removed.
                diskName = t[KEY_DISK].ToString().Trim();
                diskName = diskName.Replace('"', ' ').Trim().ToUpper();
                diskName = diskName.Replace(@"\", "");

                // collect info for all drives
                DriveInfo[] drives = DriveInfo.GetDrives();
                bool bOK = false;
                if (drives.Length > 0) {
                    foreach (DriveInfo drive in drives) {
                        // Prefix match against names such as C:\, so C or C: both match. Each
                        // matching drive overwrites the figures from the previous one, so the last
                        // match wins.
                        if (drive.Name.ToUpper().StartsWith(diskName, StringComparison.OrdinalIgnoreCase)) {
                            bOK = true;

                            String type = drive.DriveType.ToString().ToUpper();
                            // AvailableFreeSpace and TotalSize are long values, so /1024 is
                            // integer division and truncates before the result is stored as a
                            // double; 1,500 bytes become 1 KB. A drive that is not ready throws an
                            // IOException, which gives a 201 response.
                            DiskFreeKB = drive.AvailableFreeSpace / 1024; // note that TotalFreeSpace is total free space, but not necessarily bytes available...
                            DiskTotalKB = drive.TotalSize / 1024;
                            DiskSpaceUsedKB = DiskTotalKB - DiskFreeKB;

                            // Example: total 100,000 KB and free 25,000 KB give used 75,000 and 75
                            // percent, rounded to a whole number.
                            DiskPercentUsed = (DiskSpaceUsedKB / DiskTotalKB) * 100;
                            DiskPercentUsed = Math.Round(DiskPercentUsed, 0);
                        }
                    }

                    // Only checked when at least one drive exists. With no drives at all, the
                    // response carries four zero values instead of an error.
                    if (bOK == false) {
                        if (Logger.IsErrorEnabled) {
                            Logger.Error("Invalid volume info:" + diskName);
                        }
                        // The 205 message is built from the code, the AG_ERR_LOC_005 message and
                        // the normalized volume name, and the method returns here without building
                        // T_Data.
                        dTOResponse = new DTOResponse(taskID, currentTimeString, NLocalMsg.Get_Exception_String("205 ", "AG_ERR_LOC_005", ":", diskName));
                        return dTOResponse;
                    }
                }

                T_Data oData = null;
                oData = new T_Data();
                oData.TaskID = int.Parse(taskID);
                oData.LocalScanTime = Utility.GetCurrentTimeString();
                // A fixed four-entry array in the order total, used, free, usage, all in kilobytes
                // except the percentage.
                oData.Cooked = new T_Cooked[4];
                oData.Cooked[0] = new T_Cooked();
                oData.Cooked[0].ScanDetail = COOKED_DISK_TOTAL;
                oData.Cooked[0].CookedData = DiskTotalKB.ToString("g");
                oData.Cooked[1] = new T_Cooked();
                oData.Cooked[1].ScanDetail = COOKED_DISK_USED;
                oData.Cooked[1].CookedData = DiskSpaceUsedKB.ToString("g");
                oData.Cooked[2] = new T_Cooked();
                oData.Cooked[2].ScanDetail = COOKED_DISK_FREE;
                oData.Cooked[2].CookedData = DiskFreeKB.ToString("g");
                oData.Cooked[3] = new T_Cooked();
                oData.Cooked[3].ScanDetail = COOKED_DISK_USAGE;
                oData.Cooked[3].CookedData = DiskPercentUsed.ToString("g");

                T_Data[] oDatas = new T_Data[] { oData };
                dTOResponse = new DTOResponse(oDatas);
            }
            catch (Exception ex) {
                if (Logger.IsErrorEnabled) {
                    Logger.Error(ex);
                }
                dTOResponse = new DTOResponse(taskID, currentTimeString, ("201 " + ex.Message));
            }
            return dTOResponse;
        }

        /// <summary>
        /// Totals CPU, memory and per-second I/O rates over every running instance of one named
        /// process. It also lists the instances' users and PIDs, and sends only status and count
        /// when none are found.
        /// </summary>
        private DTOResponse GetProcessData(Hashtable t) {
            DTOResponse dTOResponse = null;
            String processName = "";
            String taskID = t[Keys.TASK_ID].ToString();
            int processCount = 0;
            short processStatus = 0;
            int totalCpuUsage = 0;
            long totalVirMemoryConsumption = 0x0;
            long totalPhyMemoryConsumption = 0x0;
            decimal totalReadOperationCount = 0;
            decimal totalWriteOperationCount = 0;
            decimal totalOtherOperationCount = 0;
            decimal totalReadTransferCount = 0;
            decimal totalWriteTransferCount = 0;
            decimal totalOtherTransferCount = 0;
            string domainUser = "";
            string strPids = "";
            List<string> lstUsers = new List<string>();
            String currentTimeString = Utility.GetCurrentTimeString();
            try {
                // Example: "Notepad.EXE" in quotes is lower-cased first, so the .exe check below
                // matches any casing, then the quotes are blanked and trimmed, leaving "notepad"
                // after the suffix is removed.
                processName = t[KEY_PROCESS].ToString().Trim();
                processName = processName.ToLower();
                processName = processName.Replace('"', ' ').Trim();
                if (processName.EndsWith(DOT_EXE)) {
                    processName = processName.Remove(processName.Length - (DOT_EXE.Length));
                }
                lock (m_LockObj) {
                    try {
                        // Runs under the shared lock like the other collector calls. An exception
                        // inside the block is only logged, so counts and totals gathered before it
                        // are still sent.
                        List<TopProcessItem> processListOfSpecifiedProcess = ProcessInfoCollector.Instance.GetProcessItems(processName);

                        lstUsers.Clear();
                        processCount = processListOfSpecifiedProcess.Count;

                        if (Logger.IsDebugEnabled) {
                            Logger.DebugFormat("Submit data for {0}, Process list length {1}", processName, processCount);
                        }

                        if (processCount > 0) {
                            // Status 1 means at least one instance was found; it also selects the
                            // longer result array built below.
                            processStatus = 1;
                        }

                        foreach (TopProcessItem item in processListOfSpecifiedProcess) {
                            // PeriodMiliseconds is cast to int and divided by the integer 1000, so
                            // 2,500 ms becomes 2 s and any period under one second becomes 0.
                            decimal periodInSecond = (decimal)((int)item.PeriodMiliseconds / 1000);

                            totalCpuUsage = totalCpuUsage + (int)item.CpuUsagePercent;
                            totalVirMemoryConsumption = totalVirMemoryConsumption + item.VirMemoryConsumption;
                            totalPhyMemoryConsumption = totalPhyMemoryConsumption + item.PhyMemoryConsumption;
                            // A zero-second period skips the rate sums for that instance, avoiding
                            // a decimal division by zero. Example: 1,200 read operations now and
                            // 200 last time over 2 s add 500 per second.
                            if (periodInSecond > 0) {
                                totalReadOperationCount = totalReadOperationCount + (item.ReadOperationCount - item.ReadOperationCountLast) / periodInSecond;
                                totalWriteOperationCount = totalWriteOperationCount + (item.WriteOperationCount - item.WriteOperationCountLast) / periodInSecond;
                                totalOtherOperationCount = totalOtherOperationCount + (item.OtherOperationCount - item.OtherOperationCountLast) / periodInSecond;
                                totalReadTransferCount = totalReadTransferCount + (item.ReadTransferCount - item.ReadTransferCountLast) / periodInSecond;
                                totalWriteTransferCount = totalWriteTransferCount + (item.WriteTransferCount - item.WriteTransferCountLast) / periodInSecond;
                                totalOtherTransferCount = totalOtherTransferCount + (item.OtherTransferCount - item.OtherTransferCountLast) / periodInSecond;
                            }

                            // Collects distinct non-empty users in first-seen order, compared
                            // case-sensitively. Instances without a user still count in
                            // processCount and the totals but appear in neither the user nor the
                            // PID string.
                            if (!string.IsNullOrEmpty(item.DomainUser) && !lstUsers.Contains(item.DomainUser)) {
                                lstUsers.Add(item.DomainUser);
                            }

                            if (Logger.IsDebugEnabled) {
                                Logger.DebugFormat("Submit data for {0}, user name {1}, List length {2}", processName, item.DomainUser, lstUsers.Count);
                            }
                        }

                        foreach (string user in lstUsers) {
                            if (domainUser.Length > 0) {
                                domainUser = domainUser + '?';
                            }
                            // The user name is repeated once per instance it owns, matched without
                            // regard to case, and the repeats are joined with '?'. Instances
                            // (alice, 10), (bob, 20) and (alice, 30) give "alice?alice?bob".
                            for (int loopCount = processListOfSpecifiedProcess.FindAll(it => string.Equals(it.DomainUser, user, StringComparison.OrdinalIgnoreCase)).Count, loop = 0; loop < loopCount; loop++) {
                                if (loop > 0) {
                                    domainUser = domainUser + '?';
                                }
                                domainUser += user;
                            }

                            // PIDs are grouped in the same user order but matched with ordinal ==.
                            // The example above gives "10?30?20", so user and PID positions line
                            // up when the user names match exactly.
                            foreach (TopProcessItem item in processListOfSpecifiedProcess) {
                                if (item.DomainUser == user) {
                                    if (strPids.Length > 0) {
                                        strPids = strPids + '?';
                                    }
                                    strPids += item.ProcessID.ToString();
                                }
                            }
                        }
                    }
                    catch (Exception ex) {
                        if (Logger.IsErrorEnabled) {
                            Logger.ErrorFormat("GetProcessData : exception: {0}", ex);
                        }
                    }
                }
                if (Logger.IsDebugEnabled) {
                    Logger.DebugFormat("Submit data for {0}, user name {1}, process count {2}, process status {3}", processName, domainUser, processCount, processStatus);
                }
                T_Data oData = null;
                oData = new T_Data();
                oData.TaskID = int.Parse(taskID);
                oData.LocalScanTime = Utility.GetCurrentTimeString();
                // Two entries when nothing is found (status and count), otherwise 2 + 11 = 13.
                // Changing the index layout below requires keeping this size in step.
                oData.Cooked = new T_Cooked[2 + processStatus * 11];
                oData.Cooked[0] = new T_Cooked();
                oData.Cooked[0].ScanDetail = COOKED_PROCESS_STATUS;
                oData.Cooked[0].CookedData = processStatus.ToString();
                oData.Cooked[1] = new T_Cooked();
                oData.Cooked[1].ScanDetail = COOKED_PROCESS_COUNT;
                oData.Cooked[1].CookedData = processCount.ToString();
                // Indices 2 to 12 hold user names, PIDs, summed CPU, virtual and physical memory,
                // then transfer rates and operation rates for read, write and other.
                if (processStatus == 1) {
                    oData.Cooked[2] = new T_Cooked();
                    oData.Cooked[2].ScanDetail = COOKED_PROCESS_USER_NAME;
                    oData.Cooked[2].CookedData = domainUser;
                    oData.Cooked[3] = new T_Cooked();
                    oData.Cooked[3].ScanDetail = COOKED_PROCESS_PID;
                    oData.Cooked[3].CookedData = strPids;
                    oData.Cooked[4] = new T_Cooked();
                    oData.Cooked[4].ScanDetail = COOKED_PROCESS_CPU_USAGE;
                    oData.Cooked[4].CookedData = totalCpuUsage.ToString();
                    oData.Cooked[5] = new T_Cooked();
                    oData.Cooked[5].ScanDetail = COOKED_PROCESS_MEMORY_VIRTUAL;
                    oData.Cooked[5].CookedData = totalVirMemoryConsumption.ToString();
                    oData.Cooked[6] = new T_Cooked();
                    oData.Cooked[6].ScanDetail = COOKED_PROCESS_MEMORY_PHYSICAL;
                    oData.Cooked[6].CookedData = totalPhyMemoryConsumption.ToString();
                    oData.Cooked[7] = new T_Cooked();
                    oData.Cooked[7].ScanDetail = COOKED_PROCESS_TRANSFER_IO_READ;
                    // The decimal rate is narrowed to float and formatted to two decimals by
                    // Utility.GetFormattedFloat.
                    oData.Cooked[7].CookedData = Utility.GetFormattedFloat((float)totalReadTransferCount, 2);
                    oData.Cooked[8] = new T_Cooked();
                    oData.Cooked[8].ScanDetail = COOKED_PROCESS_TRANSFER_IO_WRITE;
                    oData.Cooked[8].CookedData = Utility.GetFormattedFloat((float)totalWriteTransferCount, 2);
                    oData.Cooked[9] = new T_Cooked();
                    oData.Cooked[9].ScanDetail = COOKED_PROCESS_TRANSFER_IO_OTHER;
                    oData.Cooked[9].CookedData = Utility.GetFormattedFloat((float)totalOtherTransferCount, 2);
                    oData.Cooked[10] = new T_Cooked();
                    oData.Cooked[10].ScanDetail = COOKED_PROCESS_OPERATIONS_IO_READ;
                    oData.Cooked[10].CookedData = Utility.GetFormattedFloat((float)totalReadOperationCount, 2);
                    oData.Cooked[11] = new T_Cooked();
                    oData.Cooked[11].ScanDetail = COOKED_PROCESS_OPERATIONS_IO_WRITE;
                    oData.Cooked[11].CookedData = Utility.GetFormattedFloat((float)totalWriteOperationCount, 2);
                    oData.Cooked[12] = new T_Cooked();
                    oData.Cooked[12].ScanDetail = COOKED_PROCESS_OPERATIONS_IO_OTHER;
                    oData.Cooked[12].CookedData = Utility.GetFormattedFloat((float)totalOtherOperationCount, 2);
                }

                T_Data[] oDatas = new T_Data[] { oData };
                dTOResponse = new DTOResponse(oDatas);
                // Logged at Info level on every successful call; there is no IsInfoEnabled check
                // like the ones used for other levels.
                Logger.InfoFormat("GetProcessData sends data of {0}", processName);
            }
            catch (Exception ex) {
                if (Logger.IsErrorEnabled) {
                    Logger.Error(ex);
                }
                // Covers a missing or blank process name value, a non-numeric task ID and any
                // other failure outside the locked block, all reported as 201.
                dTOResponse = new DTOResponse(taskID, currentTimeString, ("201 " + ex.Message));
            }
            return dTOResponse;
        }
    }
}

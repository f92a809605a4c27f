/*
 * Reads per-process I/O counters and CPU times, per-processor kernel, user and idle times, and the
 * processor count through the native NtQuerySystemInformation call, and copies them into managed
 * records. Each method allocates unmanaged memory with Marshal.AllocHGlobal, passes it with an
 * information class, reads structs out of it with Marshal.PtrToStructure only when the status is
 * success, and then frees it. The static GetNumberOfCores supplies the count that GetCpuTiming
 * takes as coreNumber. GetProcessesIOAndCPU grows its buffer until the data fits, then walks a
 * chain of variable-length process records.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using dradaria.agent.framework;

namespace dradaria.agent.module.LocalResourceModule
{
    /// <summary>Class to obtain system information</summary>
    internal class NTQuerySystemInfo
    {
        /// <summary>
        /// Replaced at the start of every GetProcessesIOAndCPU call, and that same list object is
        /// what the call returns.
        /// </summary>
        private List<IOAndCPUInformation> iocpuInfoList;
        /// <summary>
        /// May be null; every use below checks it first.
        /// </summary>
        private AgentLog logger;

        /// <summary>
        /// Information class numbers passed as infoClass; each one selects the record layout the
        /// buffer is later read as.
        /// </summary>
        private const uint SystemBasicInformation = 0x0000;
        private const uint SystemProcessInformation = 0x0005;
        private const uint SystemProcessorPerformanceInformation = 0x0008;
        private const uint STATUS_SUCCESS = 0x00000000;
        /// <summary>
        /// Status for a buffer too small for the data; it is the only status that makes the
        /// allocation loop try again.
        /// </summary>
        private const uint STATUS_INFO_LENGTH_MISMATCH = 0xc0000004;
        /// <summary>
        /// Never compared against a native result; it only serves as a value that is not
        /// STATUS_SUCCESS.
        /// </summary>
        private const uint STATUS_ILLEGAL_FUNCTION = 0xc0000181;
        /// <summary>
        /// First attempt is 100 * 1024 = 102400 bytes.
        /// </summary>
        private const int StartAllocationSize = 100 * 1024;

        /// <summary>
        /// Constructor of NTQuerySystemInfo
        /// </summary>
        /// <param name="_logger">AgentLog</param>
        public NTQuerySystemInfo(AgentLog _logger)
        {
            iocpuInfoList = new List<IOAndCPUInformation>();
            logger = _logger;
        }

        /// <summary>Gets information about all processes. uses dynamic memory at first passby using NTQuerySystemInformation api with SystemProcessInformation to start make sure required memory is allocated and free the memory at last pass</summary>
        /// <returns>List of IOAndCPUInformation</returns>
        public List<IOAndCPUInformation> GetProcessesIOAndCPU()
        {
            IntPtr systemInformation = IntPtr.Zero;
            Int32 AllocationSize = StartAllocationSize;
            uint RequiredBufferSize = 0x0000;
            uint retVal = 0x0000;
            iocpuInfoList = new List<IOAndCPUInformation>();

            try
            {
                // Each pass allocates a fresh buffer; on a size mismatch that buffer is freed
                // before the next pass, so at most one buffer is held when the loop ends.
                do
                {
                    systemInformation = Marshal.AllocHGlobal(AllocationSize);
                    retVal = NtQuerySystemInformation(SystemProcessInformation, systemInformation, (uint)AllocationSize, ref RequiredBufferSize);

                    if (retVal == STATUS_INFO_LENGTH_MISMATCH)
                    {
                        Marshal.FreeHGlobal(systemInformation);
                        // Sizes grow 102400, 204800, 409600 bytes and so on until the whole
                        // snapshot fits.
                        AllocationSize *= 2;
                    }
                } while (retVal != STATUS_SUCCESS && retVal == STATUS_INFO_LENGTH_MISMATCH);
            }
            catch (Exception ex)
            {
                //force stop while loop 
                retVal = STATUS_ILLEGAL_FUNCTION;
                if (logger != null)
                {
                    logger.ErrorFormat("Cannot retrieve system information from NtQuerySystemInformation. Exception {0}", ex.Message);
                }
            }

            // When retVal is not success, nothing is added and the list comes back empty.
            if (retVal == STATUS_SUCCESS)
            {
                // ptr walks from record to record while systemInformation keeps the buffer start
                // for the final free.
                IntPtr ptr = systemInformation;
                SYSTEM_PROCESSES currentProcess;
                Int32 nextEntryOffset = 0x00;
                int NumberOfProcessesRetrieved = 0;

                do
                {
                    // The struct mirrors only the fixed start of each record; the rest of a record
                    // is skipped by the offset below.
                    currentProcess = (SYSTEM_PROCESSES)Marshal.PtrToStructure(ptr, typeof(SYSTEM_PROCESSES));
                    IOAndCPUInformation iocpuInformation = new IOAndCPUInformation();
                    // ProcessId is pointer-sized in the struct and is widened to 64 bits here.
                    iocpuInformation.ProcessID = ((IntPtr)currentProcess.ProcessId).ToInt64();
                    iocpuInformation.ReadOperationCount = currentProcess.IoCounters.ReadOperationCount;
                    iocpuInformation.WriteOperationCount = currentProcess.IoCounters.WriteOperationCount;
                    iocpuInformation.OtherOperationCount = currentProcess.IoCounters.OtherOperationCount;
                    iocpuInformation.ReadTransferCount = currentProcess.IoCounters.ReadTransferCount;
                    iocpuInformation.WriteTransferCount = currentProcess.IoCounters.WriteTransferCount;
                    iocpuInformation.OtherTransferCount = currentProcess.IoCounters.OtherTransferCount;
                    iocpuInformation.KernelTime = currentProcess.KernelTime;
                    iocpuInformation.UserTime = currentProcess.UserTime;
                    // Results are appended to a field list that is replaced at the start of each
                    // call, so a second call returns only the new entries.
                    iocpuInfoList.Add(iocpuInformation);

                    // NextEntryDelta is the byte distance from this record to the next, so a delta
                    // of 600 moves ptr 600 bytes on; a delta of zero marks the last record and
                    // ends the loop after it is added.
                    nextEntryOffset = ((IntPtr)currentProcess.NextEntryDelta).ToInt32();
                    ptr = new IntPtr(ptr.ToInt64() + nextEntryOffset);
                    NumberOfProcessesRetrieved++;
                } while (nextEntryOffset != 0x00);

                if (logger != null)
                {
                    logger.InfoFormat("Total number of processes retrieved from NtQuerySystemInformation is {0}", NumberOfProcessesRetrieved);
                }
            }

            // Frees the buffer left by the final loop pass, whether the query succeeded or stopped
            // on a status other than a size mismatch.
            if (systemInformation != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(systemInformation);
            }

            return iocpuInfoList;
        }

        /// <summary>Gets Cpu Timing information from NTQueryInformation api using SystemProcessorPerformanceInformation</summary>
        /// <param name="cpuTiming">CP Utiming array whichcontains all cpu core information</param>
        /// <param name="coreNumber">No.of cores Processor has</param>
        public void GetCpuTiming(ref CPUTiming[] cpuTiming, uint coreNumber)
        {
            uint RequiredLength = 0x00;
            SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION cpuInfo;
            // One record per core; the record is 44 bytes of fields padded to 48 by its 8-byte
            // alignment, so 4 cores give a 192-byte buffer.
            Int32 AllocationSize = Marshal.SizeOf(typeof(SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION)) * (Int32)coreNumber;
            IntPtr systemInformation = Marshal.AllocHGlobal(AllocationSize);
            // savedAddress advances through the records while systemInformation keeps the start
            // for FreeHGlobal.
            IntPtr savedAddress = systemInformation;
            uint retVal = NtQuerySystemInformation(SystemProcessorPerformanceInformation, systemInformation, (uint)AllocationSize, ref RequiredLength);

            // On any other status nothing is retried and cpuTiming keeps its previous values.
            if (retVal == STATUS_SUCCESS)
            {
                // cpuTiming must hold at least coreNumber elements, since each index up to
                // coreNumber - 1 is written.
                for (uint i = 0; i < coreNumber; i++)
                {
                    cpuInfo = (SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION)Marshal.PtrToStructure(savedAddress, typeof(SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION));
                    cpuTiming[i].KernelTime = cpuInfo.KernelTime;
                    cpuTiming[i].UserTime = cpuInfo.UserTime;
                    cpuTiming[i].IdleTime = cpuInfo.IdleTime;
                    savedAddress = savedAddress + Marshal.SizeOf(typeof(SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION));
                }
            }

            Marshal.FreeHGlobal(systemInformation);
        }

        /// <summary>Gets number of cores from NTQueryInformation api using SystemBasicInformation</summary>
        /// <returns>No.of cores Processor has</returns>
        public static uint GetNumberOfCores()
        {
            uint noOfCores = 0x00;
            uint retRequired = 0x00;
            uint retVal = 0x00;
            Int32 AllocationSize = Marshal.SizeOf(typeof(SYSTEM_BASIC_INFORMATION));
            IntPtr systemInformation = Marshal.AllocHGlobal(AllocationSize);
            retVal = NtQuerySystemInformation(SystemBasicInformation, systemInformation, (uint)AllocationSize, ref retRequired);

            if (retVal == STATUS_SUCCESS)
            {
                SYSTEM_BASIC_INFORMATION sysBasicInfo = (SYSTEM_BASIC_INFORMATION)Marshal.PtrToStructure(systemInformation, typeof(SYSTEM_BASIC_INFORMATION));
                // NumberOfProcessors is read as a single byte and widened to uint.
                noOfCores = sysBasicInfo.NumberOfProcessors;
            }

            Marshal.FreeHGlobal(systemInformation);
            // Returns 0 when the query fails; GetCpuTiming given 0 reads no records.
            return noOfCores;
        }

        /// <summary>NTQueryInformation api</summary>
        /// <param name="infoClass">information class</param>
        /// <param name="regInfo">reg Info</param>
        /// <param name="size">output array size</param>
        /// <param name="retSize">return length</param>
        /// <returns>bytearray containing information</returns>
        [DllImport("ntdll.dll")]
        public static extern uint NtQuerySystemInformation(
            uint infoClass,
            IntPtr regInfo,
            uint size,
            ref uint retSize);
    }
}

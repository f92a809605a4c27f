using System;
using System.Runtime.InteropServices;

namespace dradaria.agent.module.LocalResourceModule
{
    #region interop structures to pass to dll import calls from ntdll.dll


    /// <summary>Struct representing SYSTEM_BASIC_INFORMATION of NTQueryInformationCall</summary>
    /// <remarks>
    /// typedef struct _SYSTEM_BASIC_INFORMATION {
    /// BYTE Reserved1[24] ;
    /// } SYSTEM_BASIC_INFORMATION, *PSYSTEM_BASIC_INFORMATION ; 
    /// </remarks>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SYSTEM_BASIC_INFORMATION
    {
        /// <summary>
        /// Fields are laid out one after another so that NumberOfProcessors falls on the byte
        /// offset the native structure uses; only that field is public because nothing else is
        /// read.
        /// </summary>
        uint Reserved;
        uint TimerResolution;
        uint PageSize;
        uint NumberOfPhysicalPages;
        uint LowestPhysicalPageNumber;
        uint HighestPhysicalPageNumber;
        uint AllocationGranularity;
        UIntPtr MinimumUserModeAddress;
        UIntPtr MaximumUserModeAddress;
        UIntPtr ActiveProcessorsAffinityMask;
        public byte NumberOfProcessors;
    };


    /// <summary>Struct Representing SYSTEM_PROCESSES of NTQueryInformationCall</summary>
    /// <remarks>
    ///     typedef struct _SYSTEM_PROCESSES // Information Class 5
    /// {
    ///   ULONG            NextEntryDelta;
    ///   ULONG            ThreadCount;
    ///    ULONG            Reserved1[6];
    ///   LARGE_INTEGER    CreateTime;
    ///    LARGE_INTEGER    UserTime;
    ///    LARGE_INTEGER    KernelTime;
    ///    UNICODE_STRING ProcessName;
    ///    KPRIORITY        BasePriority;
    ///    ULONG            ProcessId;
    ///    ULONG            InheritedFromProcessId;
    ///    ULONG            HandleCount;
    ///    ULONG            Reserved2[2];
    ///    VM_COUNTERS        VmCounters;
    ///    #if _WIN32_WINNT >= 0x500
    ///    IO_COUNTERS        IoCounters;         // Windows 2000 only
    ///    #endif
    ///    SYSTEM_THREADS    Threads[1];
    /// } SYSTEM_PROCESSES, *PSYSTEM_PROCESSES; 
    /// </remarks>
    [StructLayout(LayoutKind.Sequential)]
	internal struct SYSTEM_PROCESSES
	{
		/// <summary>
		/// Pointer-sized fields (IntPtr, UIntPtr) follow the native ULONG_PTR and HANDLE sizes, so
		/// this layout changes between 32-bit and 64-bit processes.
		/// </summary>
		public Int32 NextEntryDelta;
		public UInt32 ThreadCount;
		public RESERVED1 Reserved1;
		public Int64 CreateTime;
		public Int64 UserTime;
		public Int64 KernelTime;
		public UNICODE_STRING ProcessName;
		public IntPtr BasePriority;
		public IntPtr ProcessId;
		public UIntPtr InheritedFromProcessId;
		public UIntPtr HandleCount;
		public RESERVED2 Reserved2;
		public VM_COUNTERS VmCounters;
		/// <summary>
		/// IoCounters must come right after VmCounters; the per-process I/O values are copied from
		/// this offset.
		/// </summary>
		public IO_COUNTERS IoCounters; //windows 2000 only
		/// <summary>
		/// Only the first thread record is declared; the rest of the entry's thread array is
		/// skipped through NextEntryDelta rather than through this size.
		/// </summary>
		SYSTEM_THREADS Threads;
	}

    /// <summary>Struct representing System Performance information</summary>
    /// <remarks>
    /// typedef struct {
    ///　　 LARGE_INTEGER IdleTime;
    ///　　 LARGE_INTEGER KernelTime;
    ///　　 LARGE_INTEGER UserTime;
    ///　　 LARGE_INTEGER DpcTime;
    ///　　 LARGE_INTEGER InterruptTime;
    ///　　 ULONG InterruptCount;
    /// }_SYSTEM_PERFORMANCE_INFORMATION，* PSYSTEM_PERFORMANCE_INFORMATION; 
    /// </remarks>
    [StructLayout(LayoutKind.Sequential)]
	internal struct SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION
	{
		/// <summary>
		/// Order here is idle, kernel, user, matching the native record, not the order the fields
		/// are copied into CPUTiming.
		/// </summary>
		public UInt64 IdleTime;
		public UInt64 KernelTime;
		public UInt64 UserTime;
		/// <summary>
		/// These unnamed fields keep the record size right, because GetCpuTiming steps through the
		/// buffer one record size at a time.
		/// </summary>
		UInt64 Reserved1_0;
		UInt64 Reserved1_1;
		UInt32 Reserved2;
	}

    /// <summary>
    /// Pack = 8 aligns Buffer to a pointer boundary after the two 16-bit lengths.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 8)]
	internal struct UNICODE_STRING
	{
		Int16 Length;
		Int16 MaximumLength;
        public IntPtr Buffer;
	}

	/// <summary>
	/// Default packing, as the native record has: in a 64-bit process PageFaultCount is padded to
	/// the pointer-sized field after it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct VM_COUNTERS
	{
		UIntPtr PeakVirtualSize;
		UIntPtr VirtualSize;
		UInt32 PageFaultCount;
		UIntPtr PeakWorkingSetSize;
		UIntPtr WorkingSetSize;
		UIntPtr QuotaPeakPagedPoolUsage;
		UIntPtr QuotaPagedPoolUsage;
		UIntPtr QuotaPeakNonPagedPoolUsage;
		UIntPtr QuotaNonPagedPoolUsage;
		UIntPtr PagefileUsage;
		UIntPtr PeakPagefileUsage;
    }


    [StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct IO_COUNTERS
	{
		public Int64 ReadOperationCount;
		public Int64 WriteOperationCount;
		public Int64 OtherOperationCount;
		public Int64 ReadTransferCount;
		public Int64 WriteTransferCount;
		public Int64 OtherTransferCount;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct SYSTEM_THREADS
	{
		public Int64 KernelTime;
		Int64 UserTime;
		Int64 CreateTime;
		UIntPtr WaitTime;
		UIntPtr StartAddress;
		CLIENT_ID ClientId;
		IntPtr Priority;
		IntPtr BasePriority;
		UIntPtr ContextSwitchCount;
		IntPtr State;
		IntPtr WaitReason;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 8)]
	internal struct CLIENT_ID
	{
		UInt32 UniqueProcess;
		UInt32 UniqueThread;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	internal struct RESERVED1
	{
		UInt32 Reserved1_0;
		UInt32 Reserved1_1;
		UInt32 Reserved1_2;
		UInt32 Reserved1_3;
		UInt32 Reserved1_4;
		UInt32 Reserved1_5;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	internal struct RESERVED2
	{
		UInt32 Reserved2_0;
		UInt32 Reserved2_1;
    }

    #endregion
}

/*
 * Stand-in for ntdll.dll (NtQuerySystemInformation) on Linux: answers the information classes the agent
 * queries from /proc. Structures follow the layout the agent's interop declarations marshal on a 64-bit
 * process; times are in 100 ns units, as Windows reports them.
 *   0  SystemBasicInformation                 number of processors
 *   5  SystemProcessInformation               one record per process: times, ids, memory, I/O counters
 *   8  SystemProcessorPerformanceInformation  idle, kernel (idle included) and user time per processor
 */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define STATUS_SUCCESS 0x00000000u
#define STATUS_INFO_LENGTH_MISMATCH 0xC0000004u
#define STATUS_INVALID_INFO_CLASS 0xC0000003u
#define STATUS_UNSUCCESSFUL 0xC0000001u

typedef struct {
    uint32_t Reserved;
    uint32_t TimerResolution;
    uint32_t PageSize;
    uint32_t NumberOfPhysicalPages;
    uint32_t LowestPhysicalPageNumber;
    uint32_t HighestPhysicalPageNumber;
    uint32_t AllocationGranularity;
    uintptr_t MinimumUserModeAddress;
    uintptr_t MaximumUserModeAddress;
    uintptr_t ActiveProcessorsAffinityMask;
    uint8_t NumberOfProcessors;
} SYSTEM_BASIC_INFORMATION;

typedef struct {
    uint16_t Length;
    uint16_t MaximumLength;
    void *Buffer;
} UNICODE_STRING;

typedef struct {
    uintptr_t PeakVirtualSize;
    uintptr_t VirtualSize;
    uint32_t PageFaultCount;
    uintptr_t PeakWorkingSetSize;
    uintptr_t WorkingSetSize;
    uintptr_t QuotaPeakPagedPoolUsage;
    uintptr_t QuotaPagedPoolUsage;
    uintptr_t QuotaPeakNonPagedPoolUsage;
    uintptr_t QuotaNonPagedPoolUsage;
    uintptr_t PagefileUsage;
    uintptr_t PeakPagefileUsage;
} VM_COUNTERS;

typedef struct {
    int64_t ReadOperationCount;
    int64_t WriteOperationCount;
    int64_t OtherOperationCount;
    int64_t ReadTransferCount;
    int64_t WriteTransferCount;
    int64_t OtherTransferCount;
} IO_COUNTERS;

typedef struct {
    int64_t KernelTime;
    int64_t UserTime;
    int64_t CreateTime;
    uintptr_t WaitTime;
    uintptr_t StartAddress;
    uint32_t UniqueProcess;
    uint32_t UniqueThread;
    intptr_t Priority;
    intptr_t BasePriority;
    uintptr_t ContextSwitchCount;
    intptr_t State;
    intptr_t WaitReason;
} SYSTEM_THREADS;

typedef struct {
    int32_t NextEntryDelta;
    uint32_t ThreadCount;
    uint32_t Reserved1[6];
    int64_t CreateTime;
    int64_t UserTime;
    int64_t KernelTime;
    UNICODE_STRING ProcessName;
    intptr_t BasePriority;
    intptr_t ProcessId;
    uintptr_t InheritedFromProcessId;
    uintptr_t HandleCount;
    uint32_t Reserved2[2];
    VM_COUNTERS VmCounters;
    IO_COUNTERS IoCounters;
    SYSTEM_THREADS Threads;
} SYSTEM_PROCESSES;

typedef struct {
    uint64_t IdleTime;
    uint64_t KernelTime;
    uint64_t UserTime;
    uint64_t Reserved1_0;
    uint64_t Reserved1_1;
    uint32_t Reserved2;
} SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION;

/* Clock ticks of /proc to 100 ns units. */
static int64_t ticks_to_100ns(unsigned long long ticks)
{
    long hz = sysconf(_SC_CLK_TCK);
    return (int64_t)(ticks * (10000000ULL / (unsigned long long)(hz > 0 ? hz : 100)));
}

static int processor_count(void)
{
    FILE *f = fopen("/proc/stat", "r");
    char line[512];
    int count = 0;
    if (f == NULL) {
        return 0;
    }
    while (fgets(line, sizeof line, f) != NULL) {
        if (strncmp(line, "cpu", 3) == 0 && isdigit((unsigned char)line[3])) {
            count++;
        }
    }
    fclose(f);
    return count;
}

static uint32_t basic_information(void *buffer, uint32_t size, uint32_t *required)
{
    SYSTEM_BASIC_INFORMATION info;
    long page = sysconf(_SC_PAGESIZE);
    long pages = sysconf(_SC_PHYS_PAGES);
    *required = sizeof info;
    if (size < sizeof info) {
        return STATUS_INFO_LENGTH_MISMATCH;
    }
    memset(&info, 0, sizeof info);
    info.PageSize = (uint32_t)page;
    info.NumberOfPhysicalPages = (uint32_t)pages;
    info.AllocationGranularity = (uint32_t)page;
    info.NumberOfProcessors = (uint8_t)processor_count();
    memcpy(buffer, &info, sizeof info);
    return STATUS_SUCCESS;
}

static uint32_t processor_performance(void *buffer, uint32_t size, uint32_t *required)
{
    FILE *f;
    char line[512];
    int count = processor_count();
    int index = 0;
    SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION *records = buffer;
    *required = (uint32_t)(count * sizeof(SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION));
    if (count == 0) {
        return STATUS_UNSUCCESSFUL;
    }
    if (size < *required) {
        return STATUS_INFO_LENGTH_MISMATCH;
    }
    f = fopen("/proc/stat", "r");
    if (f == NULL) {
        return STATUS_UNSUCCESSFUL;
    }
    memset(buffer, 0, *required);
    while (index < count && fgets(line, sizeof line, f) != NULL) {
        unsigned long long user = 0, nice = 0, system = 0, idle = 0, iowait = 0, irq = 0, softirq = 0, steal = 0;
        if (strncmp(line, "cpu", 3) != 0 || !isdigit((unsigned char)line[3])) {
            continue;
        }
        sscanf(line, "%*s %llu %llu %llu %llu %llu %llu %llu %llu", &user, &nice, &system, &idle, &iowait, &irq, &softirq, &steal);
        records[index].IdleTime = (uint64_t)ticks_to_100ns(idle + iowait);
        records[index].KernelTime = (uint64_t)ticks_to_100ns(system + irq + softirq + steal + idle + iowait);
        records[index].UserTime = (uint64_t)ticks_to_100ns(user + nice);
        records[index].Reserved1_0 = (uint64_t)ticks_to_100ns(softirq);
        records[index].Reserved1_1 = (uint64_t)ticks_to_100ns(irq);
        index++;
    }
    fclose(f);
    return STATUS_SUCCESS;
}

/* Fills one record from /proc/<pid>; returns 0 when the process has gone. */
static int read_process(const char *pid, SYSTEM_PROCESSES *record)
{
    char path[300];
    char text[1024];
    char *fields;
    FILE *f;
    size_t length;
    int ppid = 0;
    long threads = 0, priority = 0;
    unsigned long long utime = 0, stime = 0, starttime = 0, vsize = 0;
    long long rss = 0;

    snprintf(path, sizeof path, "/proc/%s/stat", pid);
    f = fopen(path, "r");
    if (f == NULL) {
        return 0;
    }
    length = fread(text, 1, sizeof text - 1, f);
    fclose(f);
    text[length] = '\0';
    /* The command name is in parentheses and may hold spaces; the fields follow the last ')'. */
    fields = strrchr(text, ')');
    if (fields == NULL) {
        return 0;
    }
    sscanf(fields + 2, "%*c %d %*d %*d %*d %*d %*u %*u %*u %*u %*u %llu %llu %*d %*d %ld %*d %ld %*d %llu %llu %lld",
           &ppid, &utime, &stime, &priority, &threads, &starttime, &vsize, &rss);

    memset(record, 0, sizeof *record);
    record->ProcessId = atol(pid);
    record->InheritedFromProcessId = (uintptr_t)ppid;
    record->ThreadCount = (uint32_t)threads;
    record->BasePriority = priority;
    record->UserTime = ticks_to_100ns(utime);
    record->KernelTime = ticks_to_100ns(stime);
    record->CreateTime = ticks_to_100ns(starttime);
    record->VmCounters.VirtualSize = (uintptr_t)vsize;
    record->VmCounters.WorkingSetSize = (uintptr_t)(rss * sysconf(_SC_PAGESIZE));

    /* I/O counters: readable for the caller's own processes, or all of them as root. */
    snprintf(path, sizeof path, "/proc/%s/io", pid);
    f = fopen(path, "r");
    if (f != NULL) {
        char line[128];
        unsigned long long value;
        while (fgets(line, sizeof line, f) != NULL) {
            if (sscanf(line, "rchar: %llu", &value) == 1) {
                record->IoCounters.ReadTransferCount = (int64_t)value;
            } else if (sscanf(line, "wchar: %llu", &value) == 1) {
                record->IoCounters.WriteTransferCount = (int64_t)value;
            } else if (sscanf(line, "syscr: %llu", &value) == 1) {
                record->IoCounters.ReadOperationCount = (int64_t)value;
            } else if (sscanf(line, "syscw: %llu", &value) == 1) {
                record->IoCounters.WriteOperationCount = (int64_t)value;
            }
        }
        fclose(f);
    }
    return 1;
}

static uint32_t process_information(void *buffer, uint32_t size, uint32_t *required)
{
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    SYSTEM_PROCESSES record;
    SYSTEM_PROCESSES *previous = NULL;
    uint32_t used = 0;
    uint32_t status = STATUS_SUCCESS;

    if (proc == NULL) {
        return STATUS_UNSUCCESSFUL;
    }
    while ((entry = readdir(proc)) != NULL) {
        if (!isdigit((unsigned char)entry->d_name[0]) || !read_process(entry->d_name, &record)) {
            continue;
        }
        if (status == STATUS_SUCCESS && used + sizeof record <= size) {
            SYSTEM_PROCESSES *current = (SYSTEM_PROCESSES *)((char *)buffer + used);
            memcpy(current, &record, sizeof record);
            if (previous != NULL) {
                previous->NextEntryDelta = (int32_t)((char *)current - (char *)previous);
            }
            previous = current;
        } else {
            status = STATUS_INFO_LENGTH_MISMATCH;
        }
        used += sizeof record;
    }
    closedir(proc);
    /* Room for processes that start before the caller asks again. */
    *required = used + 16 * sizeof record;
    if (used == 0) {
        return STATUS_UNSUCCESSFUL;
    }
    return status;
}

uint32_t NtQuerySystemInformation(uint32_t infoClass, void *buffer, uint32_t size, uint32_t *required)
{
    uint32_t needed = 0;
    uint32_t status;
    switch (infoClass) {
    case 0:
        status = basic_information(buffer, size, &needed);
        break;
    case 5:
        status = process_information(buffer, size, &needed);
        break;
    case 8:
        status = processor_performance(buffer, size, &needed);
        break;
    default:
        status = STATUS_INVALID_INFO_CLASS;
        break;
    }
    if (required != NULL) {
        *required = needed;
    }
    return status;
}

// Stand-in for the WMI providers of root\cimv2: builds the instances of the Win32 classes the agent
// queries from this machine's live state (/etc/os-release, /proc, the mounted drives, the
// environment, and the service stand-in for Win32_Service). Read afresh on every query.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.ServiceProcess;

namespace System.Management
{
    /// <summary>
    /// Maps a WMI class name to newly built instances of that class. Each instance is a
    /// ManagementObject whose PropertyData values come from Linux files such as /etc/os-release,
    /// /proc/meminfo and /proc/&lt;pid&gt;/status, from DriveInfo, and from ServiceController.
    /// ManagementObjectSearcher.Get filters and projects these lists, and
    /// ManagementObject.InvokeMethod routes here for Win32_Process.GetOwner. A missing file mostly
    /// yields null, zero or empty values rather than an exception.
    /// </summary>
    internal static class LocalInstances
    {
        /// <summary>
        /// The instances of the class, or null for a class that is not served.
        /// </summary>
        public static List<ManagementObject> Get(string className)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_operatingsystem":
                case "cim_operatingsystem":
                    return OperatingSystem();
                case "win32_computersystem":
                    return ComputerSystem();
                case "win32_logicaldisk":
                    return LogicalDisks();
                case "win32_service":
                    return Services();
                case "win32_process":
                    return Processes();
                default:
                    // A class not listed here gives null, which ManagementObjectSearcher.Get turns
                    // into an empty collection. WMI instead rejects an unknown class with an
                    // invalid-class error, and it also serves many classes that this switch leaves
                    // out.
                    return null;
            }
        }

        #region Classes

        private static List<ManagementObject> OperatingSystem()
        {
            Dictionary<string, string> release = ReadKeyValues("/etc/os-release", '=');
            Dictionary<string, string> memory = ReadKeyValues("/proc/meminfo", ':');
            string caption = Value(release, "PRETTY_NAME") ?? Value(release, "NAME") ?? Environment.OSVersion.ToString();
            ulong totalKb = Kilobytes(memory, "MemTotal");
            ulong freeKb = memory.ContainsKey("MemAvailable") ? Kilobytes(memory, "MemAvailable") : Kilobytes(memory, "MemFree");
            ulong swapTotalKb = Kilobytes(memory, "SwapTotal");
            ulong swapFreeKb = Kilobytes(memory, "SwapFree");

            List<PropertyData> p = new List<PropertyData>();
            p.Add(new PropertyData("Caption", caption, CimType.String));
            p.Add(new PropertyData("Name", caption + "|/|" + RootDevice(), CimType.String));
            p.Add(new PropertyData("Version", ReadFirstLine("/proc/sys/kernel/osrelease") ?? Environment.OSVersion.Version.ToString(), CimType.String));
            p.Add(new PropertyData("OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit", CimType.String));
            // 36 is the CIM OSType code for Linux.
            p.Add(new PropertyData("OSType", (ushort)36, CimType.UInt16));
            p.Add(new PropertyData("CSName", Environment.MachineName, CimType.String));
            p.Add(new PropertyData("SerialNumber", ReadFirstLine("/etc/machine-id"), CimType.String));
            p.Add(new PropertyData("TotalVisibleMemorySize", totalKb, CimType.UInt64));
            p.Add(new PropertyData("FreePhysicalMemory", freeKb, CimType.UInt64));
            p.Add(new PropertyData("TotalVirtualMemorySize", totalKb + swapTotalKb, CimType.UInt64));
            p.Add(new PropertyData("FreeVirtualMemory", freeKb + swapFreeKb, CimType.UInt64));
            p.Add(new PropertyData("NumberOfProcesses", (uint)ProcessCount(), CimType.UInt32));
            p.Add(new PropertyData("LastBootUpTime", Dmtf(BootTime()), CimType.DateTime));
            p.Add(new PropertyData("LocalDateTime", Dmtf(DateTime.Now), CimType.DateTime));
            return Single("Win32_OperatingSystem", p);
        }

        private static List<ManagementObject> ComputerSystem()
        {
            Dictionary<string, string> memory = ReadKeyValues("/proc/meminfo", ':');
            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            if (domain == "(none)")
            {
                domain = null;
            }

            List<PropertyData> p = new List<PropertyData>();
            p.Add(new PropertyData("Name", Environment.MachineName, CimType.String));
            p.Add(new PropertyData("Domain", string.IsNullOrEmpty(domain) ? "WORKGROUP" : domain, CimType.String));
            p.Add(new PropertyData("PartOfDomain", !string.IsNullOrEmpty(domain), CimType.Boolean));
            p.Add(new PropertyData("Manufacturer", ReadFirstLine("/sys/class/dmi/id/sys_vendor"), CimType.String));
            p.Add(new PropertyData("Model", ReadFirstLine("/sys/class/dmi/id/product_name"), CimType.String));
            p.Add(new PropertyData("SystemType", Environment.Is64BitOperatingSystem ? "x64-based PC" : "X86-based PC", CimType.String));
            p.Add(new PropertyData("TotalPhysicalMemory", Kilobytes(memory, "MemTotal") * 1024, CimType.UInt64));
            p.Add(new PropertyData("NumberOfLogicalProcessors", (uint)Environment.ProcessorCount, CimType.UInt32));
            p.Add(new PropertyData("UserName", Environment.UserName, CimType.String));
            return Single("Win32_ComputerSystem", p);
        }

        private static List<ManagementObject> LogicalDisks()
        {
            List<ManagementObject> disks = new List<ManagementObject>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                bool ready = drive.IsReady;
                List<PropertyData> p = new List<PropertyData>();
                // On Linux, DriveInfo.Name is a mount point such as "/" or "/home", so DeviceID
                // and Name hold that path, where WMI gives a drive letter such as "C:".
                p.Add(new PropertyData("DeviceID", drive.Name, CimType.String));
                p.Add(new PropertyData("Name", drive.Name, CimType.String));
                p.Add(new PropertyData("DriveType", DriveTypeCode(drive.DriveType), CimType.UInt32));
                p.Add(new PropertyData("Description", DriveDescription(drive.DriveType), CimType.String));
                p.Add(new PropertyData("FileSystem", ready ? drive.DriveFormat : null, CimType.String));
                p.Add(new PropertyData("VolumeName", ready ? drive.VolumeLabel : null, CimType.String));
                p.Add(new PropertyData("Size", ready ? (object)(ulong)drive.TotalSize : null, CimType.UInt64));
                p.Add(new PropertyData("FreeSpace", ready ? (object)(ulong)drive.AvailableFreeSpace : null, CimType.UInt64));
                disks.Add(new ManagementObject("Win32_LogicalDisk", p));
            }
            return disks;
        }

        private static List<ManagementObject> Services()
        {
            List<ManagementObject> services = new List<ManagementObject>();
            foreach (ServiceController service in ServiceController.GetServices())
            {
                ServiceControllerStatus status = service.Status;
                List<PropertyData> p = new List<PropertyData>();
                p.Add(new PropertyData("Name", service.ServiceName, CimType.String));
                p.Add(new PropertyData("DisplayName", service.DisplayName, CimType.String));
                p.Add(new PropertyData("Caption", service.DisplayName, CimType.String));
                p.Add(new PropertyData("State", StateText(status), CimType.String));
                p.Add(new PropertyData("Started", status == ServiceControllerStatus.Running, CimType.Boolean));
                p.Add(new PropertyData("StartMode", StartModeText(service.StartType), CimType.String));
                // Only "Share Process" or "Own Process" come out here, whereas WMI also reports
                // driver types such as "Kernel Driver" and "File System Driver".
                p.Add(new PropertyData("ServiceType", (service.ServiceType & ServiceType.Win32ShareProcess) != 0 ? "Share Process" : "Own Process", CimType.String));
                p.Add(new PropertyData("SystemName", Environment.MachineName, CimType.String));
                services.Add(new ManagementObject("Win32_Service", p));
            }
            return services;
        }

        private static List<ManagementObject> Processes()
        {
            List<ManagementObject> processes = new List<ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid))
                {
                    continue;
                }
                // A process may end while it is read; it is then left out.
                Dictionary<string, string> status = ReadKeyValues(Path.Combine(dir, "status"), ':');
                if (Value(status, "Name") == null)
                {
                    continue;
                }
                // Only these eight properties are filled. WMI's Win32_Process also has others,
                // such as CommandLine, ExecutablePath and CreationDate, which are absent from
                // these instances.
                List<PropertyData> p = new List<PropertyData>();
                p.Add(new PropertyData("ProcessId", (uint)pid, CimType.UInt32));
                p.Add(new PropertyData("ParentProcessId", uint.Parse(Value(status, "PPid") ?? "0", CultureInfo.InvariantCulture), CimType.UInt32));
                p.Add(new PropertyData("Name", Value(status, "Name"), CimType.String));
                p.Add(new PropertyData("Caption", Value(status, "Name"), CimType.String));
                // Working set in bytes; the page file usage (private committed memory) in KB, as WMI reports them.
                p.Add(new PropertyData("WorkingSetSize", Kilobytes(status, "VmRSS") * 1024, CimType.UInt64));
                p.Add(new PropertyData("PageFileUsage", (uint)Kilobytes(status, "VmData"), CimType.UInt32));
                p.Add(new PropertyData("VirtualSize", Kilobytes(status, "VmSize") * 1024, CimType.UInt64));
                p.Add(new PropertyData("ThreadCount", uint.Parse(Value(status, "Threads") ?? "0", CultureInfo.InvariantCulture), CimType.UInt32));
                processes.Add(new ManagementObject("Win32_Process", p));
            }
            return processes;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Win32_Process.GetOwner: writes the user and the domain (this machine) of the process into args[0] and
        /// args[1] and returns 0; 2 when the owner cannot be read, 9 when the process has ended.
        /// </summary>
        public static object InvokeMethod(ManagementObject instance, string methodName, object[] args)
        {
            if (!string.Equals(instance.ClassName, "Win32_Process", StringComparison.OrdinalIgnoreCase) || !string.Equals(methodName, "GetOwner", StringComparison.OrdinalIgnoreCase))
            {
                // Only Win32_Process.GetOwner is served. Every other method throws a NotSupported
                // ManagementException here, including Win32_Process methods that WMI provides,
                // such as Terminate and Create.
                throw new ManagementException(ManagementStatus.NotSupported, "Method " + methodName + " of " + instance.ClassName + " is not served");
            }
            string dir = "/proc/" + Convert.ToString(instance["ProcessId"], CultureInfo.InvariantCulture);
            Dictionary<string, string> status = ReadKeyValues(Path.Combine(dir, "status"), ':');
            string uid = Value(status, "Uid");
            if (uid == null)
            {
                return (uint)9;
            }
            uid = uid.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[0];
            string user = null;
            if (File.Exists("/etc/passwd"))
            {
                foreach (string line in File.ReadAllLines("/etc/passwd"))
                {
                    string[] fields = line.Split(':');
                    if (fields.Length > 2 && fields[2] == uid)
                    {
                        user = fields[0];
                        break;
                    }
                }
            }
            if (user == null)
            {
                return (uint)2;
            }
            if (args != null && args.Length > 0)
            {
                args[0] = user;
            }
            if (args != null && args.Length > 1)
            {
                args[1] = Environment.MachineName;
            }
            return (uint)0;
        }

        #endregion

        #region Helpers

        private static List<ManagementObject> Single(string className, List<PropertyData> properties)
        {
            List<ManagementObject> list = new List<ManagementObject>();
            list.Add(new ManagementObject(className, properties));
            return list;
        }

        /// <summary>
        /// "KEY=value" or "Key: value" lines of a file; quotes around values are dropped. Empty
        /// when the file cannot be read.
        /// </summary>
        private static Dictionary<string, string> ReadKeyValues(string path, char separator)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path))
            {
                return values;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                int index = line.IndexOf(separator);
                if (index > 0)
                {
                    values[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim().Trim('"');
                }
            }
            return values;
        }

        private static string Value(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) && value.Length > 0 ? value : null;
        }

        /// <summary>
        /// A /proc/meminfo figure such as "16318444 kB" as kilobytes; 0 when absent.
        /// </summary>
        private static ulong Kilobytes(Dictionary<string, string> memory, string key)
        {
            string value = Value(memory, key);
            ulong result = 0;
            if (value != null)
            {
                ulong.TryParse(value.Split(' ')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
            }
            return result;
        }

        private static string ReadFirstLine(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    string[] lines = File.ReadAllLines(path);
                    if (lines.Length > 0 && lines[0].Trim().Length > 0)
                    {
                        return lines[0].Trim();
                    }
                }
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            return null;
        }

        private static string RootDevice()
        {
            if (File.Exists("/proc/mounts"))
            {
                foreach (string line in File.ReadAllLines("/proc/mounts"))
                {
                    string[] fields = line.Split(' ');
                    if (fields.Length > 1 && fields[1] == "/")
                    {
                        return fields[0];
                    }
                }
            }
            return string.Empty;
        }

        private static int ProcessCount()
        {
            int count = 0;
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (int.TryParse(Path.GetFileName(dir), out pid))
                {
                    count++;
                }
            }
            return count;
        }

        private static DateTime BootTime()
        {
            string uptime = ReadFirstLine("/proc/uptime");
            double seconds = 0;
            if (uptime != null)
            {
                double.TryParse(uptime.Split(' ')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
            }
            return DateTime.Now.AddSeconds(-seconds);
        }

        /// <summary>
        /// WMI's DMTF date text, e.g. "20240131142501.000000+060".
        /// </summary>
        private static string Dmtf(DateTime time)
        {
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(time).TotalMinutes;
            return time.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000");
        }

        private static uint DriveTypeCode(DriveType type)
        {
            switch (type)
            {
                case DriveType.Removable: return 2;
                case DriveType.Fixed: return 3;
                case DriveType.Network: return 4;
                case DriveType.CDRom: return 5;
                case DriveType.Ram: return 6;
                case DriveType.NoRootDirectory: return 1;
                default: return 0;
            }
        }

        private static string DriveDescription(DriveType type)
        {
            switch (type)
            {
                case DriveType.Removable: return "Removable Disk";
                case DriveType.Fixed: return "Local Fixed Disk";
                case DriveType.Network: return "Network Connection";
                case DriveType.CDRom: return "CD-ROM Disc";
                case DriveType.Ram: return "RAM Disk";
                default: return "Unknown";
            }
        }

        private static string StateText(ServiceControllerStatus status)
        {
            switch (status)
            {
                case ServiceControllerStatus.StartPending: return "Start Pending";
                case ServiceControllerStatus.StopPending: return "Stop Pending";
                case ServiceControllerStatus.ContinuePending: return "Continue Pending";
                case ServiceControllerStatus.PausePending: return "Pause Pending";
                default: return status.ToString();
            }
        }

        private static string StartModeText(ServiceStartMode mode)
        {
            return mode == ServiceStartMode.Automatic ? "Auto" : mode.ToString();
        }

        #endregion
    }
}

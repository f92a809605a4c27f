// Stand-in for the Service Control Manager behind System.ServiceProcess.ServiceController, which
// throws on Mono/Linux. The services of this machine are the lines of a state file that every
// process shares, so a state set by one process is seen by the others:
//   <folder>/services.txt, where <folder> is the SERVICE_CONTROL_STANDIN_DIR environment variable,
//   or ServiceControlStandIn under the temp folder when it is not set.
// One service per line, fields separated by '|' (lines starting with '#' are comments):
//   Name|DisplayName|Status|StartMode|ServiceType|DependsOn|ProcessId|Command
// Status, StartMode and ServiceType hold enum names (Stopped, Automatic, Win32OwnProcess...);
// DependsOn is a comma separated list of service names. Command is optional: the program Start
// runs for the service (one that stays in the foreground, e.g. "mono-service --no-daemon x.exe").
// Its process id is kept, Stop asks that process to end and returns, the service reads StopPending
// until the process has gone and Stopped after. Only the local machine is served.
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        private const int F_NAME = 0;
        private const int F_DISPLAY = 1;
        private const int F_STATUS = 2;
        private const int F_START = 3;
        private const int F_TYPE = 4;
        private const int F_DEPENDS = 5;
        private const int F_PID = 6;
        private const int F_COMMAND = 7;
        private const int FIELD_COUNT = 8;

        private const string FOLDER_VARIABLE = "SERVICE_CONTROL_STANDIN_DIR";
        private const string STATE_FILE = "services.txt";
        private const string LOCK_FILE = "services.lock";

        /// <summary>
        /// Serializes writers inside this process; the lock on the lock file serializes processes.
        /// </summary>
        private static readonly object s_writeLock = new object();

        private readonly string _name;
        private readonly string _machineName;
        private string[] _record;
        private FileStream _handleStream;

        public ServiceController(string name)
            : this(name, ".")
        {
        }

        public ServiceController(string name, string machineName)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Invalid value '' for parameter 'name'.");
            }
            if (string.IsNullOrEmpty(machineName))
            {
                throw new ArgumentException("Invalid value '' for parameter 'machineName'.");
            }
            _name = name;
            _machineName = machineName;
        }

        #region Properties

        /// <summary>
        /// The name as the state file writes it; the controller may have been made with the display name.
        /// </summary>
        public string ServiceName
        {
            get { return Record()[F_NAME]; }
        }

        public string DisplayName
        {
            get { return Record()[F_DISPLAY]; }
        }

        public string MachineName
        {
            get { return _machineName; }
        }

        public ServiceStartMode StartType
        {
            get { return ParseEnum(Record()[F_START], ServiceStartMode.Manual); }
        }

        public ServiceType ServiceType
        {
            get { return ParseEnum(Record()[F_TYPE], ServiceType.Win32OwnProcess); }
        }

        /// <summary>
        /// Read from the state file on every call, so a change made by any process shows at once.
        /// A service whose process has exited is set to Stopped first.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                string[] record = Find(ReadAll());
                ServiceControllerStatus status = ParseEnum(record[F_STATUS], ServiceControllerStatus.Stopped);
                if (status != ServiceControllerStatus.Stopped && !IsProcessAlive(ParsePid(record)))
                {
                    record = Change(delegate(string[] r)
                    {
                        if (IsProcessAlive(ParsePid(r)))
                        {
                            return false;
                        }
                        r[F_STATUS] = ServiceControllerStatus.Stopped.ToString();
                        r[F_PID] = "0";
                        return true;
                    });
                    status = ParseEnum(record[F_STATUS], ServiceControllerStatus.Stopped);
                }
                return status;
            }
        }

        /// <summary>
        /// Services whose DependsOn list names this service.
        /// </summary>
        public ServiceController[] DependentServices
        {
            get
            {
                string name = ServiceName;
                List<ServiceController> dependents = new List<ServiceController>();
                foreach (string[] record in ReadAll())
                {
                    foreach (string dependency in SplitList(record[F_DEPENDS]))
                    {
                        if (string.Equals(dependency, name, StringComparison.OrdinalIgnoreCase))
                        {
                            dependents.Add(new ServiceController(record[F_NAME], _machineName));
                            break;
                        }
                    }
                }
                return dependents.ToArray();
            }
        }

        /// <summary>
        /// An open handle on the state file that holds this service; it stays open until Dispose.
        /// </summary>
        public SafeHandle ServiceHandle
        {
            get
            {
                Record();
                if (_handleStream == null)
                {
                    _handleStream = new FileStream(StatePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                }
                return _handleStream.SafeFileHandle;
            }
        }

        #endregion

        #region Methods

        public static ServiceController[] GetServices()
        {
            List<ServiceController> services = new List<ServiceController>();
            foreach (string[] record in ReadAll())
            {
                services.Add(new ServiceController(record[F_NAME]));
            }
            return services.ToArray();
        }

        /// <summary>
        /// Drops the cached name, display name, start mode and type so they are read again.
        /// </summary>
        public void Refresh()
        {
            _record = null;
        }

        /// <summary>
        /// Starts the services this one depends on, then runs its command and marks it Running.
        /// </summary>
        public void Start()
        {
            string[] record = Find(ReadAll());
            if (ParseEnum(record[F_START], ServiceStartMode.Manual) == ServiceStartMode.Disabled)
            {
                throw new InvalidOperationException(string.Format("Cannot start service {0} on computer '{1}'.", _name, _machineName),
                    new Win32Exception(1058, "The service cannot be started because it is disabled."));
            }
            if (Status != ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException(string.Format("Cannot start service {0} on computer '{1}'.", _name, _machineName),
                    new Win32Exception(1056, "An instance of the service is already running."));
            }

            foreach (string dependency in SplitList(record[F_DEPENDS]))
            {
                ServiceController service = new ServiceController(dependency, _machineName);
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                }
            }

            Change(delegate(string[] r)
            {
                r[F_STATUS] = ServiceControllerStatus.StartPending.ToString();
                return true;
            });

            int pid = 0;
            try
            {
                pid = RunCommand(record[F_COMMAND]);
            }
            catch (Exception e)
            {
                SetState(ServiceControllerStatus.Stopped, 0);
                throw new InvalidOperationException(string.Format("Cannot start service {0} on computer '{1}'.", _name, _machineName), e);
            }
            SetState(ServiceControllerStatus.Running, pid);
        }

        /// <summary>
        /// Stops the services that depend on this one (waiting up to 30 seconds for each, as .NET
        /// does), then asks its process to end and marks it StopPending (Stopped at once when it
        /// has no process), as the service manager does.
        /// </summary>
        public void Stop()
        {
            if (Status == ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException(string.Format("Cannot stop {0} service on computer '{1}'.", _name, _machineName),
                    new Win32Exception(1062, "The service has not been started."));
            }

            foreach (ServiceController dependent in DependentServices)
            {
                if (dependent.Status != ServiceControllerStatus.Stopped)
                {
                    dependent.Stop();
                    dependent.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
            }

            string[] record = Change(delegate(string[] r)
            {
                r[F_STATUS] = ServiceControllerStatus.StopPending.ToString();
                return true;
            });
            if (!EndProcess(ParsePid(record)))
            {
                SetState(ServiceControllerStatus.Stopped, 0);
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            WaitForStatus(desiredStatus, TimeSpan.MaxValue);
        }

        /// <summary>
        /// Polls the state file until the service reaches the status; throws TimeoutException when
        /// the time runs out first.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime start = DateTime.UtcNow;
            while (Status != desiredStatus)
            {
                if (timeout != TimeSpan.MaxValue && DateTime.UtcNow - start > timeout)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
            if (_handleStream != null)
            {
                _handleStream.Dispose();
                _handleStream = null;
            }
        }

        #endregion

        #region State file

        private static string StateFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable(FOLDER_VARIABLE);
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Path.GetTempPath(), "ServiceControlStandIn");
                }
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        private static string StatePath
        {
            get { return Path.Combine(StateFolder, STATE_FILE); }
        }

        private static List<string[]> ReadAll()
        {
            List<string[]> records = new List<string[]>();
            string path = StatePath;
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] record = ParseLine(line);
                    if (record != null)
                    {
                        records.Add(record);
                    }
                }
            }
            return records;
        }

        /// <summary>
        /// The fields of a service line, or null for a comment or blank line.
        /// </summary>
        private static string[] ParseLine(string line)
        {
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
            {
                return null;
            }
            string[] fields = line.Split('|');
            string[] record = new string[FIELD_COUNT];
            for (int i = 0; i < FIELD_COUNT; i++)
            {
                record[i] = i < fields.Length ? fields[i].Trim() : string.Empty;
            }
            if (record[F_NAME].Length == 0)
            {
                return null;
            }
            if (record[F_DISPLAY].Length == 0)
            {
                record[F_DISPLAY] = record[F_NAME];
            }
            return record;
        }

        private bool Matches(string[] record)
        {
            return string.Equals(record[F_NAME], _name, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(record[F_DISPLAY], _name, StringComparison.OrdinalIgnoreCase);
        }

        private string[] Find(List<string[]> records)
        {
            if (!IsLocalMachine(_machineName))
            {
                throw new InvalidOperationException(string.Format("Cannot open Service Control Manager on computer '{0}'. This operation might require other privileges.", _machineName));
            }
            foreach (string[] record in records)
            {
                if (Matches(record))
                {
                    return record;
                }
            }
            throw new InvalidOperationException(string.Format("Service {0} was not found on computer '{1}'.", _name, _machineName));
        }

        /// <summary>
        /// The cached record for the fixed fields, read on first use and after Refresh.
        /// </summary>
        private string[] Record()
        {
            if (_record == null)
            {
                _record = Find(ReadAll());
            }
            return _record;
        }

        private void SetState(ServiceControllerStatus status, int pid)
        {
            Change(delegate(string[] r)
            {
                r[F_STATUS] = status.ToString();
                r[F_PID] = pid.ToString();
                return true;
            });
        }

        /// <summary>
        /// Applies the edit to this service's line while holding the lock, and writes the file back
        /// when the edit says it changed something. Returns the record as it now stands.
        /// </summary>
        private string[] Change(Func<string[], bool> edit)
        {
            lock (s_writeLock)
            {
                using (FileStream lockStream = AcquireFileLock())
                {
                    string[] record = Find(ReadAll());
                    if (edit(record))
                    {
                        // Only this service's line is rewritten; comments and other lines stay as they are.
                        string[] lines = File.ReadAllLines(StatePath);
                        for (int i = 0; i < lines.Length; i++)
                        {
                            string[] r = ParseLine(lines[i]);
                            if (r != null && r[F_NAME] == record[F_NAME])
                            {
                                lines[i] = string.Join("|", record);
                                break;
                            }
                        }
                        string temp = StatePath + "." + Process.GetCurrentProcess().Id + ".tmp";
                        File.WriteAllLines(temp, lines);
                        File.Replace(temp, StatePath, null);
                    }
                    _record = record;
                    return record;
                }
            }
        }

        private static FileStream AcquireFileLock()
        {
            FileStream stream = new FileStream(Path.Combine(StateFolder, LOCK_FILE), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    stream.Lock(0, 1);
                    return stream;
                }
                catch (IOException)
                {
                    if (attempt >= 600)
                    {
                        stream.Dispose();
                        throw;
                    }
                    Thread.Sleep(50);
                }
            }
        }

        #endregion

        #region Helpers

        private static bool IsLocalMachine(string machineName)
        {
            return machineName == "." ||
                   string.Equals(machineName, "localhost", StringComparison.OrdinalIgnoreCase) ||
                   machineName == "127.0.0.1" || machineName == "::1" ||
                   string.Equals(machineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        private static T ParseEnum<T>(string value, T fallback) where T : struct
        {
            T result;
            return Enum.TryParse(value, true, out result) ? result : fallback;
        }

        private static int ParsePid(string[] record)
        {
            int pid;
            return int.TryParse(record[F_PID], out pid) ? pid : 0;
        }

        private static string[] SplitList(string list)
        {
            List<string> items = new List<string>();
            foreach (string item in list.Split(','))
            {
                if (item.Trim().Length > 0)
                {
                    items.Add(item.Trim());
                }
            }
            return items.ToArray();
        }

        /// <summary>
        /// A service without a process (pid 0) counts as alive: nothing can end it but Stop. Where
        /// /proc exists, a process is alive while its entry is there and it is not a zombie.
        /// </summary>
        private static bool IsProcessAlive(int pid)
        {
            if (pid <= 0)
            {
                return true;
            }
            if (Directory.Exists("/proc"))
            {
                string stat = "/proc/" + pid + "/stat";
                try
                {
                    string text = File.ReadAllText(stat);
                    string[] fields = text.Substring(text.LastIndexOf(')') + 1).Trim().Split(' ');
                    return fields[0] != "Z" && fields[0] != "X";
                }
                catch (IOException)
                {
                    return false;
                }
            }
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the command (program, then its arguments) and returns the process id, or 0 when the
        /// service has no command.
        /// </summary>
        private static int RunCommand(string command)
        {
            command = command.Trim();
            if (command.Length == 0)
            {
                return 0;
            }
            string program;
            string arguments;
            if (command.StartsWith("\""))
            {
                int end = command.IndexOf('"', 1);
                program = command.Substring(1, end - 1);
                arguments = command.Substring(end + 1).Trim();
            }
            else
            {
                int space = command.IndexOf(' ');
                program = space < 0 ? command : command.Substring(0, space);
                arguments = space < 0 ? string.Empty : command.Substring(space + 1).Trim();
            }
            ProcessStartInfo info = new ProcessStartInfo(program, arguments);
            info.UseShellExecute = false;
            return Process.Start(info).Id;
        }

        /// <summary>
        /// Asks the process to terminate (SIGTERM, which service hosts answer with their stop
        /// handling) and leaves it the time its stop takes. False when there is no process to ask.
        /// </summary>
        private static bool EndProcess(int pid)
        {
            if (pid <= 0 || !IsProcessAlive(pid))
            {
                return false;
            }
            ProcessStartInfo info = new ProcessStartInfo("kill", "-TERM " + pid);
            info.UseShellExecute = false;
            using (Process kill = Process.Start(info))
            {
                kill.WaitForExit();
            }
            return true;
        }

        #endregion
    }
}

// Stands in for the AV engine behind the COM managers. It keeps its state (management-server
// address, signatures, enabled modules, quarantine, held policies, scan logs) in a folder beside
// the program, applies policy files (module settings, signature update, on-demand scan) and
// reports every result as a JSON event to the managers that are connected.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace EpagManagerLib
{
    internal class EpagEngine
    {
        private const uint ConnectionEvent = 1;
        private const uint PolicyEvent = 101;
        private const uint LogPolicyEvent = 102;
        private const uint ProductStatusEvent = 201;
        private const uint UpdateEvent = 401;
        private const uint QuarantineEvent = 501;
        private const uint MalwareEvent = 601;
        private const uint ScanLogEvent = 701;

        /// <summary>
        /// Application id of the update-server role; its policies report as log-policy events.
        /// </summary>
        private const string UpdateServerAppId = "1";

        /// <summary>
        /// Files larger than this are not read by a scan.
        /// </summary>
        private const long MaxScannedFileSize = 4 * 1024 * 1024;

        private static readonly EpagEngine instance = new EpagEngine();

        private readonly object stateLock = new object();
        private readonly string stateFolder;
        private readonly List<Tuple<string, string, uint>> pendingPolicies = new List<Tuple<string, string, uint>>();
        private readonly Dictionary<string, Timer> policyTimers = new Dictionary<string, Timer>();
        private EpagManager manager;
        private EpagTestManager testManager;

        private EpagEngine()
        {
            stateFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EpagEngine");
        }

        public static EpagEngine Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The newest manager of each kind receives the events, as a reconnecting host replaces
        /// its objects.
        /// </summary>
        public void Connect(EpagManager newManager)
        {
            manager = newManager;
        }

        public void Connect(EpagTestManager newTestManager)
        {
            testManager = newTestManager;
        }

        public string ServerAddress
        {
            get { lock (stateLock) { return (string)LoadState()["serverAddress"]; } }
            set
            {
                lock (stateLock)
                {
                    JObject state = LoadState();
                    state["serverAddress"] = value ?? string.Empty;
                    SaveState(state);
                }
            }
        }

        public void Test()
        {
            lock (stateLock)
            {
                LoadState();
            }
        }

        public void AddPolicy(string appId, string file, uint runInterval)
        {
            lock (pendingPolicies)
            {
                pendingPolicies.Add(Tuple.Create(appId, file, runInterval));
            }
        }

        public void DeleteAllPolicies(string appId)
        {
            lock (policyTimers)
            {
                foreach (string key in policyTimers.Keys.Where(k => k.StartsWith(appId + "/")).ToList())
                {
                    policyTimers[key].Dispose();
                    policyTimers.Remove(key);
                }
            }
            string folder = Path.Combine(PoliciesFolder(), appId);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        public void CopyPolicies(string appId, string folder)
        {
            string source = Path.Combine(PoliciesFolder(), appId);
            string target = Path.Combine(folder, appId);
            Directory.CreateDirectory(target);
            if (Directory.Exists(source))
            {
                foreach (string file in Directory.GetFiles(source))
                {
                    File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                }
            }
        }

        /// <summary>
        /// Events run on a thread of their own, as the engine answers asynchronously.
        /// </summary>
        public void ForceOnEvent(string key, string reason)
        {
            ThreadStart work;
            switch (key)
            {
                case "BeforeConnection":
                    work = () => RaiseConnection(reason);
                    break;
                case "ProductStatus":
                    work = () => Raise(ProductStatusEvent, Envelope("0", "productstatus", "ProductStatus", 1, reason, BuildProductStatus(), string.Empty));
                    break;
                case "QuarantineFullList":
                    work = () => Raise(QuarantineEvent, Envelope("0", "quarantine", "QuarantineFullList", 1, reason, QuarantineList(null), string.Empty));
                    break;
                case "ReloadPolicies":
                    work = ApplyPendingPolicies;
                    break;
                default:
                    throw new ArgumentException("Unknown engine event: " + key);
            }
            new Thread(work) { IsBackground = true, Name = "EpagEngine " + key }.Start();
        }

        #region Policies

        private void ApplyPendingPolicies()
        {
            List<Tuple<string, string, uint>> policies;
            lock (pendingPolicies)
            {
                policies = new List<Tuple<string, string, uint>>(pendingPolicies);
                pendingPolicies.Clear();
            }
            foreach (Tuple<string, string, uint> policy in policies)
            {
                ApplyPolicy(policy.Item1, policy.Item2, policy.Item3);
            }
        }

        /// <summary>
        /// A policy is a JSON object with a "name", optional "modules" (module name to 0/1),
        /// optional "update" ({"source": folder of *.sig files}) and optional "scan"
        /// ({"name", "paths"}). A file that cannot be read, is no JSON object or has no name
        /// fails.
        /// </summary>
        private void ApplyPolicy(string appId, string file, uint runInterval)
        {
            string name = Path.GetFileNameWithoutExtension(file ?? string.Empty);
            JObject policy = null;
            string error = null;
            try
            {
                policy = JObject.Parse(File.ReadAllText(file));
                if (policy["name"] == null || policy["name"].Type != JTokenType.String || string.IsNullOrEmpty((string)policy["name"]))
                {
                    error = "Policy has no name.";
                }
                else
                {
                    name = (string)policy["name"];
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            if (error == null)
            {
                try
                {
                    string folder = Path.Combine(PoliciesFolder(), appId);
                    Directory.CreateDirectory(folder);
                    File.Copy(file, Path.Combine(folder, name + ".json"), true);
                    RunPolicy(appId, name, policy);
                    if (runInterval > 0)
                    {
                        SchedulePolicy(appId, name, policy, runInterval);
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
            }

            bool updateServer = appId == UpdateServerAppId;
            JObject data = new JObject { { "policy", name }, { "error", error ?? string.Empty } };
            if (updateServer)
            {
                Raise(LogPolicyEvent, Envelope(appId, "logpolicy", name, 3, error == null ? "1" : "0", data, file));
            }
            else
            {
                Raise(PolicyEvent, Envelope(appId, "policy", name, 7, error == null ? "Policy run stopped/succeeded" : "Policy run failed", data, file));
            }
        }

        private void SchedulePolicy(string appId, string name, JObject policy, uint runInterval)
        {
            TimeSpan interval = TimeSpan.FromMinutes(runInterval);
            lock (policyTimers)
            {
                string key = appId + "/" + name;
                Timer old;
                if (policyTimers.TryGetValue(key, out old))
                {
                    old.Dispose();
                }
                policyTimers[key] = new Timer(state => RunPolicy(appId, name, policy), null, interval, interval);
            }
        }

        private void RunPolicy(string appId, string name, JObject policy)
        {
            JObject modules = policy["modules"] as JObject;
            if (modules != null)
            {
                lock (stateLock)
                {
                    JObject state = LoadState();
                    foreach (JProperty module in modules.Properties())
                    {
                        ((JObject)state["modules"])[module.Name] = (int)module.Value;
                    }
                    SaveState(state);
                }
            }
            JObject update = policy["update"] as JObject;
            if (update != null)
            {
                RunUpdate(appId, (string)update["source"]);
            }
            JObject scan = policy["scan"] as JObject;
            if (scan != null)
            {
                RunScan(appId, name, (string)scan["name"] ?? "Scan", scan["paths"] as JArray ?? new JArray());
            }
        }

        #endregion

        #region Update

        /// <summary>
        /// Reads every *.sig file of the source folder (one signature a line) into the engine's
        /// signatures. Without a source the management-server address is the source.
        /// </summary>
        private void RunUpdate(string appId, string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                source = ServerAddress;
            }
            int errorCode = 0;
            string errorText;
            lock (stateLock)
            {
                JObject state = LoadState();
                long now = UnixNow();
                state["lastCheck"] = now;
                if (!string.IsNullOrEmpty(source) && Directory.Exists(source))
                {
                    HashSet<string> signatures = new HashSet<string>(((JArray)state["signatures"]).Select(s => (string)s));
                    int before = signatures.Count;
                    foreach (string sigFile in Directory.GetFiles(source, "*.sig"))
                    {
                        foreach (string line in File.ReadAllLines(sigFile))
                        {
                            if (line.Trim().Length > 0)
                            {
                                signatures.Add(line.Trim());
                            }
                        }
                    }
                    state["signatures"] = new JArray(signatures.OrderBy(s => s));
                    if (signatures.Count != before)
                    {
                        state["signatureVersion"] = (int)state["signatureVersion"] + 1;
                    }
                    state["lastUpdate"] = now;
                    errorText = string.Format("Update succeeded: {0} signatures, version {1}.", signatures.Count, state["signatureVersion"]);
                }
                else
                {
                    errorCode = 2;
                    errorText = "Update source not reachable: " + source;
                }
                SaveState(state);
            }
            JObject data = new JObject { { "error_code", errorCode }, { "error_text", errorText } };
            Raise(UpdateEvent, Envelope(appId, "update", "Update", errorCode == 0 ? 1 : 0, errorText, data, string.Empty));
        }

        #endregion

        #region Scan

        /// <summary>
        /// Scans the files under the paths; a file whose text holds a signature is moved into
        /// quarantine. Raises a malware event per detection, one quarantine event with the new
        /// items and a scan log event whose log file is written in the engine's scan log format.
        /// </summary>
        private void RunScan(string appId, string policyName, string scanName, JArray paths)
        {
            DateTime start = DateTime.Now;
            List<string> signatures;
            lock (stateLock)
            {
                signatures = ((JArray)LoadState()["signatures"]).Select(s => (string)s).ToList();
            }
            long scanned = 0;
            long skipped = 0;
            long ioErrors = 0;
            List<JObject> detections = new List<JObject>();
            foreach (string path in paths.Select(p => (string)p))
            {
                IEnumerable<string> files = File.Exists(path) ? new[] { path }
                    : Directory.Exists(path) ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories) : Enumerable.Empty<string>();
                foreach (string file in files.ToList())
                {
                    try
                    {
                        if (new FileInfo(file).Length > MaxScannedFileSize)
                        {
                            skipped++;
                            continue;
                        }
                        string content = File.ReadAllText(file);
                        scanned++;
                        string threat = signatures.FirstOrDefault(s => content.Contains(s));
                        if (threat != null)
                        {
                            detections.Add(Quarantine(file, threat));
                        }
                    }
                    catch (IOException)
                    {
                        ioErrors++;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        ioErrors++;
                    }
                }
            }

            foreach (JObject detection in detections)
            {
                JObject malware = new JObject { { "path", detection["path"] }, { "threat", detection["threat"] }, { "action", 2 } };
                Raise(MalwareEvent, Envelope(appId, "malware", scanName, 1, "Malware quarantined", malware, (string)detection["path"]));
            }
            if (detections.Count > 0)
            {
                Raise(QuarantineEvent, Envelope(appId, "quarantine", scanName, 2, "Items quarantined", QuarantineList(detections.Select(d => (string)d["id"])), string.Empty));
            }

            long duration = (long)(DateTime.Now - start).TotalMilliseconds;
            string logFile = WriteScanLog(scanName, paths, start, duration, scanned, skipped, ioErrors, detections);
            JObject scanLog = new JObject
            {
                { "polid", policyName },
                { "taskid", start.Ticks.ToString() },
                { "taskname", scanName },
                { "usersid ", "S-1-5-18" },
                { "logfilepath", logFile },
                { "starttime", (int)ToUnix(start) },
                { "runstatus", 1 },
                { "runsummary", detections.Count }
            };
            Raise(ScanLogEvent, Envelope(appId, "scanlog", scanName, 1, "Scan finished", scanLog, logFile));
        }

        private JObject Quarantine(string file, string threat)
        {
            string id = Guid.NewGuid().ToString("N");
            string folder = Path.Combine(stateFolder, "quarantine");
            Directory.CreateDirectory(folder);
            long size = new FileInfo(file).Length;
            File.Move(file, Path.Combine(folder, id));
            JObject item = new JObject
            {
                { "id", id },
                { "path", file },
                { "threat", threat },
                { "error", 0 },
                { "fileSize", size },
                { "quarantinedTime", UnixNow() }
            };
            lock (stateLock)
            {
                JObject state = LoadState();
                ((JArray)state["quarantine"]).Add(item);
                SaveState(state);
            }
            return item;
        }

        /// <summary>
        /// {"items": [...]} of the quarantine, all of it or only the given ids.
        /// </summary>
        private JObject QuarantineList(IEnumerable<string> ids)
        {
            HashSet<string> wanted = ids == null ? null : new HashSet<string>(ids);
            JArray items = new JArray();
            lock (stateLock)
            {
                foreach (JObject item in (JArray)LoadState()["quarantine"])
                {
                    if (wanted == null || wanted.Contains((string)item["id"]))
                    {
                        items.Add(new JObject { { "error", item["error"] }, { "id", item["id"] }, { "path", item["path"] }, { "threat", item["threat"] } });
                    }
                }
            }
            return new JObject { { "items", items } };
        }

        private string WriteScanLog(string scanName, JArray paths, DateTime start, long duration, long scanned, long skipped, long ioErrors, List<JObject> detections)
        {
            XElement log = new XElement("ScanSession",
                new XAttribute("name", scanName),
                new XAttribute("originalPath", string.Join(";", paths.Select(p => (string)p))),
                new XAttribute("creationDate", start.ToString("s")),
                new XElement("ScanSettings",
                    new XElement("ScanPaths", paths.Select(p => new XElement("Path", (string)p))),
                    new XElement("ExcludedPaths"),
                    new XElement("ExcludedExtensions")),
                new XElement("ScanSummary",
                    new XAttribute("scannedArchives", 0),
                    new XAttribute("scannedPacked", 0),
                    new XAttribute("duration", duration),
                    new XElement("TypeSummary",
                        new XAttribute("type", 0),
                        new XAttribute("scanned", scanned),
                        new XAttribute("infected", detections.Count),
                        new XAttribute("suspicious", 0),
                        new XAttribute("disinfected", 0),
                        new XAttribute("moved", detections.Count))),
                new XElement("ScanDetails",
                    new XElement("UnresolvedDetails"),
                    new XElement("ResolvedDetails", detections.Select(d => new XElement("Item",
                        new XAttribute("path", (string)d["path"]),
                        new XAttribute("threatName", (string)d["threat"]),
                        new XAttribute("finalStatus", "Moved to quarantine")))),
                    new XElement("NotScannedDetails",
                        new XAttribute("skipped", skipped),
                        new XAttribute("ioerrors", ioErrors),
                        new XAttribute("archiveBombs", 0),
                        new XAttribute("passwordProtected", 0))),
                new XElement("EngineSummary", new XAttribute("totalSignatures", 0)));
            string folder = Path.Combine(stateFolder, "scanlogs");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, start.Ticks + ".xml");
            log.Save(file);
            return file;
        }

        #endregion

        #region Status and events

        /// <summary>
        /// Product status from the engine's state: signatures, update times and the modules the
        /// policies enabled.
        /// </summary>
        private JObject BuildProductStatus()
        {
            lock (stateLock)
            {
                JObject state = LoadState();
                long lastUpdate = (long)state["lastUpdate"];
                long lastCheck = (long)state["lastCheck"];
                int version = (int)state["signatureVersion"];
                JObject times = new JObject { { "error", lastUpdate > 0 ? 0 : 1 }, { "lastSucceededTime", lastUpdate }, { "time", lastCheck } };
                JArray features = new JArray();
                foreach (JProperty module in ((JObject)state["modules"]).Properties())
                {
                    features.Add(new JObject { { "Name", module.Name }, { "Enabled", (int)module.Value == 1 } });
                }
                return new JObject
                {
                    { "ProductId", "AVDefender" },
                    { "UpdateVersion", "1.0." + version },
                    { "PendingRestart", false },
                    { "Updated", lastUpdate > 0 },
                    { "Regstatus", string.IsNullOrEmpty((string)state["serverAddress"]) ? "unmanaged" : "managed" },
                    { "RestartReasons", new JArray() },
                    { "AutomaticUpdateForProduct", true },
                    { "LastCheckTime", lastCheck.ToString() },
                    { "LastUpdateTime", lastUpdate.ToString() },
                    { "Locations", new JObject
                        {
                            { "Antivirus", new JObject
                                {
                                    { "SignaturesNumber", ((JArray)state["signatures"]).Count },
                                    { "Version", "1.0." + version },
                                    { "check", times },
                                    { "update", times.DeepClone() }
                                }
                            }
                        }
                    },
                    { "Features", features }
                };
            }
        }

        /// <summary>
        /// Before connecting, the engine asks the host for the address to use; an empty answer
        /// keeps the stored one.
        /// </summary>
        private void RaiseConnection(string reason)
        {
            EpagManager current = manager;
            string answer = current == null ? string.Empty : current.Ask(ConnectionEvent, ServerAddress);
            string address = string.IsNullOrEmpty(answer) ? ServerAddress : answer;
            Raise(ConnectionEvent, Envelope("0", "connection", "BeforeConnection", 1, reason, new JObject { { "serverAddress", address } }, string.Empty));
        }

        private static string Envelope(string appId, string type, string name, int subtype, string description, JToken data, string file)
        {
            int app;
            int.TryParse(appId, out app);
            return new JObject
            {
                { "app", app },
                { "appid", app },
                { "type", type },
                { "name", name },
                { "subtype", subtype },
                { "description", description ?? string.Empty },
                { "data", data },
                { "file", file ?? string.Empty },
                { "poltime", UnixNow() },
                { "issettpol", false }
            }.ToString(Newtonsoft.Json.Formatting.None);
        }

        private void Raise(uint nType, string data)
        {
            EpagManager currentManager = manager;
            if (currentManager != null)
            {
                currentManager.Raise(nType, data);
            }
            EpagTestManager currentTestManager = testManager;
            if (currentTestManager != null)
            {
                currentTestManager.Raise(nType, data);
            }
        }

        #endregion

        #region State

        private string PoliciesFolder()
        {
            return Path.Combine(stateFolder, "policies");
        }

        private JObject LoadState()
        {
            Directory.CreateDirectory(stateFolder);
            string file = Path.Combine(stateFolder, "state.json");
            JObject state = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
            if (state["serverAddress"] == null) state["serverAddress"] = string.Empty;
            if (state["signatures"] == null) state["signatures"] = new JArray();
            if (state["signatureVersion"] == null) state["signatureVersion"] = 0;
            if (state["lastUpdate"] == null) state["lastUpdate"] = 0L;
            if (state["lastCheck"] == null) state["lastCheck"] = 0L;
            if (state["modules"] == null) state["modules"] = new JObject();
            if (state["quarantine"] == null) state["quarantine"] = new JArray();
            return state;
        }

        private void SaveState(JObject state)
        {
            File.WriteAllText(Path.Combine(stateFolder, "state.json"), state.ToString());
        }

        private static long UnixNow()
        {
            return ToUnix(DateTime.Now);
        }

        private static long ToUnix(DateTime time)
        {
            return (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        #endregion
    }
}

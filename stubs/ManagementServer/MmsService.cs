// Stands in for the management server's ServerMMS web service (/dms/services/ServerMMS): it hands
// out what the data folder holds for an appliance and stores everything the appliance submits.
using System;
using System.Collections.Generic;
using System.IO;
using dradaria.agent.framework.serverproxy;

namespace ManagementServer
{
    /// <summary>
    /// Answers every web method of the agent's ServerMMSService proxy. Sessions are opened by
    /// SessionHello (or announced over the push channel) and tie each later call to an appliance
    /// folder; a session id it does not know gets fault 4000, an appliance id fault 3031.
    /// </summary>
    public class MmsService
    {
        /// <summary>
        /// CheckConfig types whose changes show as a new signature of a list file rather than of
        /// a config\ file.
        /// </summary>
        private static readonly string[,] ListConfigTypes =
        {
            { "ScanModule", "modules.xml" },
            { "ScanTask", "tasks.xml" },
            { "Job", "assetjobs.xml" },
            { "ActionTask", "remediations.xml" },
            { "DiscoveryJob", "discoveryjobs.xml" },
            { "RemoteExecutionTask", "remoteexecution.xml" },
            { "ManagementTask", "managementtasks.xml" },
        };

        private readonly DataFolder data;
        private readonly Dictionary<int, int> sessions = new Dictionary<int, int>();
        private readonly Random random = new Random();

        public MmsService(DataFolder data)
        {
            this.data = data;
            this.Contract = new SoapContract(typeof(ServerMMSService));
        }

        public SoapContract Contract { get; private set; }

        /// <summary>
        /// Opens a new session for an appliance the data folder holds.
        /// </summary>
        public int OpenSession(int applianceId)
        {
            this.data.ApplianceFolder(applianceId);
            lock (this.sessions)
            {
                int sessionId;
                do
                {
                    sessionId = this.random.Next(1000, int.MaxValue);
                }
                while (this.sessions.ContainsKey(sessionId));
                this.sessions.Add(sessionId, applianceId);
                return sessionId;
            }
        }

        /// <summary>
        /// Makes a session id handed out over the push channel valid for the appliance.
        /// </summary>
        public void RegisterSession(int sessionId, int applianceId)
        {
            lock (this.sessions)
            {
                this.sessions[sessionId] = applianceId;
            }
        }

        public void Handle(SoapCall call)
        {
            int sessionId = call.Arguments.ContainsKey("SessionID") ? call.Arg<int>("SessionID") : 0;
            // Session 0 is the session-less form of the asset discovery calls: they name the
            // appliance, a submit names the asset job of an appliance.
            int appliance = sessionId == 0 && call.Arg<int>("ApplianceID") != 0 ? call.Arg<int>("ApplianceID")
                : sessionId == 0 && call.Name == "AssetDiscoJobSubmit" ? this.ApplianceOfAssetJob(call.Arg<int>("jobID"))
                : call.Arguments.ContainsKey("SessionID") ? this.ApplianceOfSession(sessionId) : 0;
            this.data.Log("ServerMMS {0} session={1} appliance={2}", call.Name, sessionId, appliance);

            switch (call.Name)
            {
                case "SessionHello":
                    appliance = call.Arg<int>("ApplianceID");
                    call.Set("SessionID", this.OpenSession(appliance));
                    this.data.Store(call, appliance, (int)call.Result("SessionID"));
                    break;
                case "SessionQuit":
                    call.Set("message", this.CloseSessions(sessionId, appliance, call.Arg<bool>("quitAll")));
                    break;
                case "AppliancePing":
                    this.data.ApplianceFolder(call.Arg<int>("ApplianceID"));
                    break;
                case "ApplianceRegistration":
                    int newAppliance = this.data.AddAppliance();
                    this.data.Store(call, newAppliance, 0);
                    call.Set("ApplianceRegistrationResult", newAppliance);
                    call.Set("message", "Registered as appliance " + newAppliance);
                    break;
                case "ApplianceConfig":
                    call.Set("appliance", this.data.Read<T_Appliance>(appliance, "appliance.xml"));
                    call.Set("configValues", this.data.Read<T_ConfigValue[]>(appliance, "applianceconfig.xml"));
                    if (this.data.ChangedSinceServed(appliance, "appliance.xml"))
                    {
                        this.data.MarkServed(appliance, "appliance.xml");
                    }
                    break;
                case "ApplianceGetConfig":
                    call.Set("ApplianceGetConfigResult", this.GetConfig(appliance, call.Arg<string[]>("configTypes")));
                    break;
                case "ApplianceCheckConfig2":
                    call.Set("ApplianceCheckConfig2Result", this.CheckConfig(appliance));
                    break;
                case "SystemIsConfigRequired":
                    call.Set("appliance", this.data.ChangedSinceServed(appliance, "appliance.xml"));
                    call.Set("scanmodule", this.data.ChangedSinceServed(appliance, "modules.xml"));
                    call.Set("scantask", this.data.ChangedSinceServed(appliance, "tasks.xml"));
                    call.Set("job", this.data.ChangedSinceServed(appliance, "assetjobs.xml"));
                    call.Set("actiontask", this.data.ChangedSinceServed(appliance, "remediations.xml"));
                    call.Set("discoveryjob", this.data.ChangedSinceServed(appliance, "discoveryjobs.xml"));
                    call.Set("remoteexecutiontask", this.data.ChangedSinceServed(appliance, "remoteexecution.xml"));
                    call.Set("reload", this.ChangedOnce(appliance, "applianceconfig.xml"));
                    call.Set("actionmodule", this.ChangedOnce(appliance, "actionmodules.xml"));
                    call.Set("discoverymodule", this.ChangedOnce(appliance, "discoverymodules.xml"));
                    break;
                case "ModuleListAll":
                    call.Set("modules", this.data.Page<T_MMS_Module>(appliance, "modules.xml", false, 0, int.MaxValue));
                    break;
                case "TaskCount":
                    call.Set("totalCount", this.data.Count<T_TaskConfig2>(appliance, "tasks.xml", call.Arg<bool>("changedOnly")));
                    break;
                case "TaskListWithThreshold":
                    T_TaskConfig2[] tasks = this.data.Page<T_TaskConfig2>(appliance, "tasks.xml", call.Arg<bool>("changedOnly"), call.Arg<int>("start"), call.Arg<int>("count"));
                    call.Set("tasks", tasks);
                    call.Set("copied", tasks.Length);
                    break;
                case "DiscoveryJobCount":
                    call.Set("DiscoveryJobCountResult", this.data.Count<T_DiscoveryJobConfig>(appliance, "discoveryjobs.xml", call.Arg<bool>("changedOnly")));
                    break;
                case "DiscoveryJobList":
                    T_DiscoveryJobConfig[] jobs = this.data.Page<T_DiscoveryJobConfig>(appliance, "discoveryjobs.xml", false, call.Arg<int>("start"), call.Arg<int>("count"));
                    call.Set("jobs", jobs);
                    call.Set("copied", jobs.Length);
                    break;
                case "AssetDiscoJobCount":
                    call.Set("AssetDiscoJobCountResult", this.data.Count<T_MMS_AssetJobTask>(appliance, "assetjobs.xml", call.Arg<bool>("changedOnly")));
                    break;
                case "AssetDiscoJobListNew":
                    T_MMS_AssetJobTask[] assetJobs = this.data.Page<T_MMS_AssetJobTask>(appliance, "assetjobs.xml", call.Arg<bool>("changedOnly"), call.Arg<int>("start"), call.Arg<int>("count"));
                    call.Set("AssetDiscoJobListNewResult", assetJobs);
                    call.Set("copied", assetJobs.Length);
                    break;
                case "InterfaceJobCount":
                    call.Set("InterfaceJobCountResult", this.data.Count<T_InterfaceJob>(appliance, "interfacejobs.xml", false));
                    break;
                case "InterfaceJobList":
                    T_InterfaceJob[] interfaceJobs = this.data.Page<T_InterfaceJob>(appliance, "interfacejobs.xml", false, call.Arg<int>("start"), call.Arg<int>("count"));
                    call.Set("InterfaceJobListResult", interfaceJobs);
                    call.Set("copied", interfaceJobs.Length);
                    break;
                case "RemoteExecutionTaskCount":
                    // At start-up the agent takes the whole list; later only a list that changed.
                    call.Set("RemoteExecutionTaskCountResult", this.data.Count<T_RemoteExecutionTask>(appliance, "remoteexecution.xml", !call.Arg<bool>("isStartup")));
                    break;
                case "RemoteExecutionTaskList":
                    T_RemoteExecutionTask[] remoteTasks = this.data.Page<T_RemoteExecutionTask>(appliance, "remoteexecution.xml", !call.Arg<bool>("isStartup"), call.Arg<int>("start"), call.Arg<int>("count"));
                    call.Set("RemoteExecutionTaskListResult", remoteTasks);
                    call.Set("copied", remoteTasks.Length);
                    break;
                case "ManagementTaskList":
                    call.Set("ManagementTaskListResult", this.data.Page<T_ManagementTask>(appliance, "managementtasks.xml", !call.Arg<bool>("isStartup"), 0, int.MaxValue));
                    break;
                case "RemediationActionList":
                    T_Action[] actions = this.data.Read<T_Action[]>(appliance, "remediations.xml") ?? new T_Action[0];
                    call.Set("RemediationActionListResult", this.data.Page<T_Action>(appliance, "remediations.xml", false, 0, call.Arg<int>("maxCount")));
                    call.Set("totalCount", actions.Length);
                    break;
                case "GetTaskStateStatusPriority":
                    call.Set("GetTaskStateStatusPriorityResult", this.data.Read<T_TasksStateStatusPriority[]>(appliance, "taskstates.xml") ?? new T_TasksStateStatusPriority[0]);
                    break;
                case "CheckAssetJobOrTaskValidity":
                    call.Set("CheckAssetJobOrTaskValidityResult", this.IsKnownTask(call.Arg<int>("ApplianceID"), call.Arg<int>("taskID")));
                    break;
                case "TaskSubmit":
                case "TaskSubmit1":
                    call.Set("serverMessage", this.Stored(call, appliance, sessionId));
                    call.Set("invalidTaskIDs", new int[0]);
                    call.Set("malformedTaskIDs", new int[0]);
                    break;
                case "DiscoveryJobSubmit":
                    call.Set("serverMessage", this.Stored(call, appliance, sessionId));
                    call.Set("acceptedIDs", TaskIds(call.Arg<T_Data[]>("data")));
                    call.Set("malformedIDs", new int[0]);
                    break;
                case "AssetDiscoJobSubmit":
                    this.Stored(call, appliance, sessionId);
                    call.Set("AssetDiscoJobSubmitResult", false);
                    call.Set("resendList", new T_AssetResendList[0]);
                    break;
                case "InterfaceJobSubmit":
                    call.Set("serverMessage", this.Stored(call, appliance, sessionId));
                    call.Set("InterfaceJobSubmitResult", new int[0]);
                    call.Set("malformedIDs", new int[0]);
                    break;
                case "RemoteExecutionTaskSubmit":
                    call.Set("RemoteExecutionTaskSubmitResult", this.Stored(call, appliance, sessionId));
                    call.Set("invalidTaskIDs", new int[0]);
                    call.Set("malformedTaskIDs", new int[0]);
                    break;
                case "ApplianceLogSubmit":
                    call.Set("serverMessage", this.Stored(call, appliance, sessionId));
                    break;
                case "RemediationActionReport":
                    call.Set("RemediationActionReportResult", this.Stored(call, appliance, sessionId));
                    break;
                case "ComponentStatusUpdate":
                    call.Set("ComponentStatusUpdateResult", this.Stored(call, appliance, sessionId));
                    break;
                case "ApplianceRestarted":
                    this.Stored(call, appliance, sessionId);
                    call.Set("ApplianceRestartedResult", "OK");
                    break;
                case "QuarantinedItemsSubmit":
                    call.Set("QuarantinedItemsSubmitResult", this.Stored(call, appliance, sessionId));
                    break;
                case "ApplianceUpgradeStatusSend":
                case "PatchSubmitTableData":
                case "ApplianceActionUpdate":
                    this.Stored(call, appliance, sessionId);
                    break;
                default:
                    throw new SoapFault("Server", "5000 The stand-in has no handler for " + call.Name);
            }
        }

        private int ApplianceOfSession(int sessionId)
        {
            lock (this.sessions)
            {
                int appliance;
                if (!this.sessions.TryGetValue(sessionId, out appliance))
                {
                    throw new SoapFault("Server", SoapFault.InvalidSession + ": " + sessionId);
                }
                return appliance;
            }
        }

        private int ApplianceOfAssetJob(int jobId)
        {
            foreach (string folder in Directory.GetDirectories(Path.Combine(this.data.Root, "appliances")))
            {
                int appliance;
                if (int.TryParse(Path.GetFileName(folder), out appliance) && Array.Exists(this.data.Read<T_MMS_AssetJobTask[]>(appliance, "assetjobs.xml") ?? new T_MMS_AssetJobTask[0], job => job.AssetJobID == jobId))
                {
                    return appliance;
                }
            }
            throw new SoapFault("Server", SoapFault.InvalidSession + ": 0 for asset job " + jobId);
        }

        private string CloseSessions(int sessionId, int appliance, bool quitAll)
        {
            lock (this.sessions)
            {
                List<int> closed = new List<int>();
                foreach (KeyValuePair<int, int> session in this.sessions)
                {
                    if (session.Key == sessionId || (quitAll && session.Value == appliance))
                    {
                        closed.Add(session.Key);
                    }
                }
                closed.ForEach(id => this.sessions.Remove(id));
                return "Closed sessions " + string.Join(",", closed.ConvertAll(id => id.ToString()).ToArray());
            }
        }

        /// <summary>
        /// For the flags no list call serves: true for the first answer after an edit of the file.
        /// </summary>
        private bool ChangedOnce(int appliance, string fileName)
        {
            bool changed = this.data.ChangedSinceServed(appliance, fileName);
            this.data.MarkServed(appliance, fileName);
            return changed;
        }

        private string Stored(SoapCall call, int appliance, int sessionId)
        {
            return "Stored as " + this.data.Store(call, appliance, sessionId);
        }

        /// <summary>
        /// The T_Config items of config\&lt;type&gt;.xml for every requested type, in order.
        /// </summary>
        private T_Config[] GetConfig(int appliance, string[] configTypes)
        {
            List<T_Config> items = new List<T_Config>();
            foreach (string configType in configTypes ?? new string[0])
            {
                T_Config[] typeItems = this.data.Read<T_Config[]>(appliance, Path.Combine("config", configType + ".xml"));
                if (typeItems != null)
                {
                    items.AddRange(typeItems);
                }
            }
            return items.ToArray();
        }

        /// <summary>
        /// The appliance id, then one signature per config\ file, with the properties and complex
        /// values of checkconfig\&lt;ConfigType&gt;.xml (T_CheckConfig) if present, and per list file.
        /// </summary>
        private T_CheckConfig[] CheckConfig(int appliance)
        {
            List<T_CheckConfig> items = new List<T_CheckConfig>();
            items.Add(new T_CheckConfig { configtype = "ApplianceID", signature = appliance.ToString() });
            string configFolder = Path.Combine(this.data.ApplianceFolder(appliance), "config");
            if (Directory.Exists(configFolder))
            {
                string[] files = Directory.GetFiles(configFolder, "*.xml");
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                {
                    string relative = Path.Combine("config", Path.GetFileName(file));
                    T_CheckConfig item = this.data.Read<T_CheckConfig>(appliance, Path.Combine("checkconfig", Path.GetFileName(file))) ?? new T_CheckConfig();
                    item.configtype = Path.GetFileNameWithoutExtension(file);
                    item.signature = this.data.Signature(appliance, relative).ToString();
                    items.Add(item);
                }
            }
            for (int i = 0; i < ListConfigTypes.GetLength(0); i++)
            {
                if (File.Exists(Path.Combine(this.data.ApplianceFolder(appliance), ListConfigTypes[i, 1])))
                {
                    items.Add(new T_CheckConfig { configtype = ListConfigTypes[i, 0], signature = this.data.Signature(appliance, ListConfigTypes[i, 1]).ToString() });
                }
            }
            return items.ToArray();
        }

        /// <summary>
        /// True when a scan task, asset job, remote-execution or management task of the appliance
        /// has the id.
        /// </summary>
        private bool IsKnownTask(int appliance, int taskId)
        {
            foreach (T_TaskConfig2 task in this.data.Read<T_TaskConfig2[]>(appliance, "tasks.xml") ?? new T_TaskConfig2[0])
            {
                if (task.TaskID == taskId) return true;
            }
            foreach (T_MMS_AssetJobTask job in this.data.Read<T_MMS_AssetJobTask[]>(appliance, "assetjobs.xml") ?? new T_MMS_AssetJobTask[0])
            {
                if (job.AssetJobID == taskId) return true;
            }
            foreach (T_RemoteExecutionTask task in this.data.Read<T_RemoteExecutionTask[]>(appliance, "remoteexecution.xml") ?? new T_RemoteExecutionTask[0])
            {
                if (task.RemoteExecutionTaskID == taskId) return true;
            }
            foreach (T_ManagementTask task in this.data.Read<T_ManagementTask[]>(appliance, "managementtasks.xml") ?? new T_ManagementTask[0])
            {
                if (task.TaskID == taskId) return true;
            }
            return false;
        }

        private static int[] TaskIds(T_Data[] results)
        {
            List<int> ids = new List<int>();
            foreach (T_Data result in results ?? new T_Data[0])
            {
                if (result.TaskID.HasValue)
                {
                    ids.Add(result.TaskID.Value);
                }
            }
            return ids.ToArray();
        }
    }
}

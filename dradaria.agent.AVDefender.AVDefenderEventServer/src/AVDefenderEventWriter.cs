using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dradaria.agent.AVDefenderUtil;
using dradaria.agent.AVDefenderUtil.NOVAProductStatus;
using dradaria.agent.AVDefenderUtil.ProductStatsuEvent;
using log4net;
using Newtonsoft.Json;
using ManagedProductStatus = dradaria.agent.AVDefenderUtil.ProductStatsuEvent.ProductStatus;

namespace dradaria.agent.AVDefender.AVDefenderEventServer
{
    /// <summary>
    /// Turns engine events into records of the event store. CreateWorkItem* classifies an event
    /// by its type; ProcessWorkItem* (on the events manager's thread) writes it. Status events
    /// (policy and log-policy status per policy, product status, update) keep only their latest
    /// record in a file of their own, "101_POLICY_STATUS_&lt;policy&gt;.xml" and so on; list events
    /// (malware, quarantine, scan log, behaviour scan, antiphishing, other firewall/IDS events)
    /// are appended to "&lt;TYPE&gt;.xml", from which the agent deletes what it has submitted.
    /// </summary>
    public class AVDefenderEventWriter
    {
        private static readonly AVDefenderEventWriter instance = new AVDefenderEventWriter();
        private static readonly AVDefenderServerLogger logger = new AVDefenderServerLogger(LogManager.GetLogger(typeof(AVDefenderEventWriter)));

        /// <summary>
        /// Engine event type: event code, store name (a status store is followed by the event's
        /// name) and whether the store keeps only the latest record.
        /// </summary>
        private static readonly Dictionary<string, Tuple<int, string, bool>> eventStores = new Dictionary<string, Tuple<int, string, bool>>
        {
            { "policy", Tuple.Create(101, "101_POLICY_STATUS_", true) },
            { "logpolicy", Tuple.Create(102, "102_LOG_POLICY_STATUS_", true) },
            { "productstatus", Tuple.Create(201, "201_PRODUCT_STATUS", true) },
            { "update", Tuple.Create(401, "401_UPDATE", true) },
            { "quarantine", Tuple.Create(501, "QUARANTINE_EVENTS", false) },
            { "malware", Tuple.Create(601, "MALWARE_EVENTS", false) },
            { "behaviour", Tuple.Create(602, "BEHAVIOUR_SCAN", false) },
            { "scanlog", Tuple.Create(701, "SCAN_LOG", false) },
            { "antiphishing", Tuple.Create(801, "ANTIPHISHING_EVENTS", false) },
            { "freya", Tuple.Create(901, "ALL_FREYA_EVENTS", false) }
        };

        private readonly object ticksLock = new object();
        private long lastTicks;

        private AVDefenderEventWriter() { }

        public static AVDefenderEventWriter Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// A work item for an engine event of a kind the store keeps, or null.
        /// </summary>
        public AVDefenderEventsManager.WorkItem CreateWorkItem(string bsData)
        {
            SimEpagEvent engineEvent = new SimEpagEvent(bsData, logger.Log, true);
            Tuple<int, string, bool> store;
            if (!eventStores.TryGetValue(engineEvent.Type, out store))
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("Engine event of type '{0}' is not stored.", engineEvent.Type);
                }
                return null;
            }
            AVDefenderEventsManager.WorkItem workItem = new AVDefenderEventsManager.WorkItem();
            workItem.Type = store.Item1;
            workItem.Name = store.Item3 && store.Item1 < 200 ? store.Item2 + FileNamePart(engineEvent.Name) : store.Item2;
            workItem.BitDefenderEventRawString = bsData;
            return workItem;
        }

        /// <summary>
        /// Classifies like CreateWorkItem; the unmanaged product keeps its product status in its
        /// own shape (see ProcessWorkItemNova).
        /// </summary>
        public AVDefenderEventsManager.WorkItem CreateWorkItemNova(string bsData)
        {
            return CreateWorkItem(bsData);
        }

        public void ProcessWorkItem(AVDefenderEventsManager.WorkItem workItem)
        {
            SimEpagEvent engineEvent = new SimEpagEvent(workItem.BitDefenderEventRawString, logger.Log, false);
            // Policy results are read back as whole engine events; every other store keeps the data.
            string message = workItem.Type < 200 ? workItem.BitDefenderEventRawString : engineEvent.Data;
            WriteRecord(workItem, engineEvent, message);
        }

        public void ProcessWorkItemNova(AVDefenderEventsManager.WorkItem workItem)
        {
            SimEpagEvent engineEvent = new SimEpagEvent(workItem.BitDefenderEventRawString, logger.Log, false);
            if (workItem.Type == 201)
            {
                WriteRecord(workItem, engineEvent, ToNovaProductStatus(engineEvent.Data));
            }
            else
            {
                ProcessWorkItem(workItem);
            }
        }

        private void WriteRecord(AVDefenderEventsManager.WorkItem workItem, SimEpagEvent engineEvent, string message)
        {
            string fileName = Path.Combine(AVDefenderIOUtil.Instance.AVDefenderEventsDirectory(), workItem.Name + ".xml");
            AVDefenderEvent record = new AVDefenderEvent();
            record.TimeInTicks = NextTicks().ToString();
            record.EventType = workItem.Type.ToString();
            record.Name = engineEvent.Name;
            record.EventMessage = message;
            if (eventStores[engineEvent.Type].Item3 && File.Exists(fileName))
            {
                File.Delete(fileName);
            }
            AVDefenderIOUtil.Instance.CreateFileIfRequiredAndAddRecord(record, fileName, logger.Log);
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("Stored engine event {0} in {1} ({2}).", engineEvent.Type, fileName, record.TimeInTicks);
            }
        }

        /// <summary>
        /// Record IDs are the time in ticks, kept strictly rising so two events never share one.
        /// </summary>
        private long NextTicks()
        {
            lock (ticksLock)
            {
                lastTicks = Math.Max(lastTicks + 1, DateTime.Now.Ticks);
                return lastTicks;
            }
        }

        private static string FileNamePart(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => invalid.Contains(c) || c == '\\' ? '_' : c).ToArray());
        }

        /// <summary>
        /// The unmanaged product's status: one entry per module, reboot flag, age of the
        /// signatures in days and the version.
        /// </summary>
        private static string ToNovaProductStatus(string productStatusJson)
        {
            ManagedProductStatus status = JsonConvert.DeserializeObject<ManagedProductStatus>(productStatusJson);
            Dictionary<string, bool> features = (status.Features ?? new List<Feature>()).ToDictionary(f => f.Name, f => f.Enabled);
            Func<string, int> enabled = module => features.ContainsKey(module) && features[module] ? 1 : 0;
            Func<string, int> installed = module => features.ContainsKey(module) ? 1 : 0;
            long lastUpdate;
            long.TryParse(status.LastUpdateTime, out lastUpdate);
            Antivirus antivirus = status.Locations == null ? null : status.Locations.Antivirus;

            NovaProductStatus nova = new NovaProductStatus();
            nova.Aspy = new NovaProductStatusAspy { Enabled = enabled("aspy"), Installed = installed("aspy") };
            nova.Modules = new NovaProductStatusModules
            {
                Aph = new NovaProductStatusAph { Enabled = enabled("aph"), Installed = installed("aph") },
                Av = new NovaProductStatusAv { Enabled = enabled("av"), Installed = installed("av") },
                Fw = new NovaProductStatusFw { Enabled = enabled("fw"), Installed = installed("fw") },
                Uc = new NovaProductStatusUc { Enabled = enabled("uc"), Installed = installed("uc") },
                License = new NovaProductStatusLicense { Enabled = string.IsNullOrEmpty(status.Regstatus) ? 0 : 1 },
                Update = new NovaProductStatusUpdate
                {
                    Enabled = status.AutomaticUpdateForProduct ? 1 : 0,
                    Installed = 1,
                    Lastupdate = status.LastUpdateTime,
                    Updatesigam = antivirus == null ? string.Empty : antivirus.SignaturesNumber.ToString()
                }
            };
            nova.RebootRequired = status.PendingRestart ? 1 : 0;
            nova.SignatureAge = lastUpdate > 0 ? (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - lastUpdate) / 86400.0 : -1;
            nova.Version = status.UpdateVersion;
            return JsonConvert.SerializeObject(nova);
        }
    }
}

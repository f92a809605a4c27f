using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace dradaria.agent.controller
{
    /// <summary>
    /// The task states the server defines (GetTaskStateStatusPriority): for each state its
    /// description and priority, a higher priority being a worse state. The table is kept in
    /// ..\config\StatePriority.xml so it is known before the server answers after a restart.
    /// </summary>
    public class StatePriority
    {
        public const string STATE_FAILED = "Failed";

        private const string FileName = "StatePriority.xml";

        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(StatePriority)));

        private static readonly StatePriority instance = new StatePriority();

        private readonly object tableLock = new object();
        private Dictionary<int, T_TasksStateStatusPriority> states = new Dictionary<int, T_TasksStateStatusPriority>();

        private StatePriority()
        {
            try
            {
                string path = FilePath;
                if (File.Exists(path))
                {
                    using (FileStream stream = File.OpenRead(path))
                    {
                        this.SetStates((T_TasksStateStatusPriority[])new XmlSerializer(typeof(T_TasksStateStatusPriority[])).Deserialize(stream));
                    }
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled) { Logger.Error("StatePriority: cannot read " + FileName + ", the table stays empty until the server sends it.", e); }
            }
        }

        public static StatePriority Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Takes the server's table and writes it to the config folder.
        /// </summary>
        public void UpdateStatepriority(T_TasksStateStatusPriority[] statePriorities)
        {
            this.SetStates(statePriorities);
            using (FileStream stream = File.Create(FilePath))
            {
                new XmlSerializer(typeof(T_TasksStateStatusPriority[])).Serialize(stream, statePriorities);
            }
            if (Logger.IsInfoEnabled) { Logger.InfoFormat("StatePriority: {0} task states stored.", statePriorities.Length); }
        }

        /// <summary>
        /// Priority of the state; -1 for a state the table does not hold.
        /// </summary>
        public int GetPriority(int state)
        {
            lock (this.tableLock)
            {
                T_TasksStateStatusPriority entry;
                return this.states.TryGetValue(state, out entry) ? entry.Priority.GetValueOrDefault() : -1;
            }
        }

        /// <summary>
        /// True when the server describes the state as failed.
        /// </summary>
        public bool IsFailed(int state)
        {
            lock (this.tableLock)
            {
                T_TasksStateStatusPriority entry;
                return this.states.TryGetValue(state, out entry) && string.Equals(entry.StateDesc, STATE_FAILED, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The state of highest priority among the given ones; null when none is given.
        /// </summary>
        public int? GetWorstState(IEnumerable<int> stateList)
        {
            int? worst = null;
            foreach (int state in stateList)
            {
                if (!worst.HasValue || this.GetPriority(state) > this.GetPriority(worst.Value))
                {
                    worst = state;
                }
            }
            return worst;
        }

        private void SetStates(T_TasksStateStatusPriority[] statePriorities)
        {
            Dictionary<int, T_TasksStateStatusPriority> table = new Dictionary<int, T_TasksStateStatusPriority>();
            foreach (T_TasksStateStatusPriority entry in statePriorities)
            {
                if (entry != null && entry.TaskState.HasValue)
                {
                    table[entry.TaskState.Value] = entry;
                }
            }
            lock (this.tableLock)
            {
                this.states = table;
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(Utility.GetConfigFolder(), FileName); }
        }
    }
}

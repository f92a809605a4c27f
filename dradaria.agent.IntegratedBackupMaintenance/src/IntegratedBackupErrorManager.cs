using System;
using System.Collections.Generic;
using dradaria.agent.framework;
using log4net;

namespace dradaria.agent.IntegratedBackupMaintenance
{
    /// <summary>
    /// Keeps the last error of each Backup Manager action (Downloading, Installing, ...) with the
    /// time it first occurred, for the Backup Manager status (service 406). IntegratedBackupConfig
    /// gives per action how many hours an error may persist (ErrorMessageThresholdByHours) and the
    /// state it reaches after that (ErrorMessageThresholdState: WARN or FAILED).
    /// </summary>
    public class IntegratedBackupErrorManager
    {
        public const string STATE_OK = "OK";
        public const string STATE_WARN = "WARN";
        public const string STATE_FAILED = "FAILED";

        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(IntegratedBackupErrorManager)));
        private static readonly IntegratedBackupErrorManager instance = new IntegratedBackupErrorManager();

        private readonly Dictionary<string, KeyValuePair<DateTime, string>> errors = new Dictionary<string, KeyValuePair<DateTime, string>>(StringComparer.OrdinalIgnoreCase);

        private IntegratedBackupErrorManager()
        {
        }

        public static IntegratedBackupErrorManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Records the error of an action; an error that persists keeps the time it first occurred.
        /// </summary>
        public void SetErrorMessage(string errorType, string message)
        {
            DateTime since = DateTime.Now;
            lock (errors)
            {
                KeyValuePair<DateTime, string> previous;
                if (errors.TryGetValue(errorType, out previous))
                {
                    since = previous.Key;
                }
                errors[errorType] = new KeyValuePair<DateTime, string>(since, message);
            }

            string state = GetErrorState(errorType);
            if (state == STATE_FAILED)
            {
                if (logger.IsErrorEnabled) logger.ErrorFormat("{0} failed since {1}: {2}", errorType, since, message);
            }
            else if (logger.IsWarnEnabled)
            {
                logger.WarnFormat("{0} error since {1} ({2}): {3}", errorType, since, state, message);
            }
        }

        /// <summary>
        /// Forgets the error of an action after the action succeeded.
        /// </summary>
        public void ClearErrorMessage(string errorType)
        {
            lock (errors)
            {
                errors.Remove(errorType);
            }
        }

        /// <summary>
        /// The error of an action, or null when it has none.
        /// </summary>
        public string GetErrorMessage(string errorType)
        {
            lock (errors)
            {
                KeyValuePair<DateTime, string> error;
                return errors.TryGetValue(errorType, out error) ? error.Value : null;
            }
        }

        /// <summary>
        /// OK without an error; once the error is older than the action's threshold, the
        /// action's threshold state; before that WARN.
        /// </summary>
        public string GetErrorState(string errorType)
        {
            DateTime since;
            lock (errors)
            {
                KeyValuePair<DateTime, string> error;
                if (!errors.TryGetValue(errorType, out error))
                {
                    return STATE_OK;
                }
                since = error.Key;
            }

            IntegratedBackupConfig config = IntegratedBackupConfig.Instance;
            string[] types = config.ErrorMessageTypes.Split(',');
            string[] hours = config.ErrorMessageThresholdByHours.Split(',');
            string[] states = config.ErrorMessageThresholdState.Split(',');
            for (int i = 0; i < types.Length && i < hours.Length && i < states.Length; i++)
            {
                if (types[i].Trim().Equals(errorType, StringComparison.OrdinalIgnoreCase))
                {
                    if (DateTime.Now - since >= TimeSpan.FromHours(double.Parse(hours[i].Trim())))
                    {
                        return states[i].Trim().ToUpperInvariant();
                    }
                    return STATE_WARN;
                }
            }
            return STATE_WARN;
        }
    }
}

/*
 * Receives notices that server-side configuration has changed, works out which configuration types
 * carry a new signature, and raises NewCheckConfigDataReceived with those types. Three entry
 * points (the startup CheckConfig call, an XMPP IsConfig update and an XMPP check-config message)
 * each enqueue a two-element object array of config items (or null) and an XMPP flag onto one
 * worker thread. ExecuteCheckConfig unpacks that array, and DoCheckConfig either fetches the list
 * from ServerProxy, checking the ApplianceID with randomised retries, or uses the pushed list.
 * DealWithCheckConfigData keeps the highest numeric signature per type and compares it with
 * knownCheckConfigValues, which the singleton keeps across batches; the Backup Manager entry then
 * drives the enabled, frozen and expected-version settings. ForceGetConfig raises the event
 * directly and skips both the worker and the comparison.
 */
using dradaria.agent.framework;
using dradaria.agent.framework.Configuration;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.xmpp;
using dradaria.agent.IntegratedBackupMaintenance;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
namespace dradaria.agent.controller
{
	class CheckConfigAdapter : IDisposable
	{
        /// <summary>
        /// Created once, when the type is first used; its constructor subscribes to the
        /// HttpBindClient events and starts the worker thread, so touching Instance is enough to
        /// begin listening.
        /// </summary>
        static readonly CheckConfigAdapter instance = new CheckConfigAdapter();

		AgentLog logger;
		private TriggeredThreadUsingDelegates workerThread;
		/// <summary>
		/// Last signature seen for each config type, across all batches. A type is reported only
		/// when it is absent here or its signature differs in either direction, so clearing this
		/// map makes every type look new again.
		/// </summary>
		private Dictionary<ConfigType, long> knownCheckConfigValues = new Dictionary<ConfigType, long>();
		public static CheckConfigAdapter Instance{get{return instance;}}

		/// <summary>
		/// Members are matched against the server's config type strings by Enum.Parse without
		/// ignoring case, so a member's spelling must match the server string exactly; a string
		/// with no matching member is logged and skipped.
		/// </summary>
		public enum ConfigType
		{
			ApplianceConfig,
			Appliance,
			ScanModule,
			ScanTask,
			Job, // What AC's Job table handles
			ActionModule,
			ActionTask,
			DiscoveryModule,
			DiscoveryJob,
			RemoteExecutionTask,
			EndpointSecurity,
			AV1Protection,
			ManagementTask,
            GenericFiles,
            RemoteSupportManager,
            VNC,
            PatchApproval,
            BackupManager,
            AgentCaching,
            Patch,
            AVDUpdateServer,
            AVDefender,
            WSUSServerConfig,
            WSUSGroupConfig,
            WSUSPatchApproval,
			ApplianceID
		};

		/// <summary>
		/// The logger is built before the event subscriptions and the worker start because both
		/// handlers and the worker log through it as soon as messages arrive.
		/// </summary>
		private CheckConfigAdapter()
		{
			logger = new AgentLog(
				log4net.LogManager.GetLogger(typeof(CheckConfigAdapter)),
				null, null);
			// Both handlers run on the HttpBindClient's thread and only enqueue work, so the
			// server call and the event raising happen on the worker thread instead.
			HttpBindClient.Instance.XMPPCheckConfigMessageReceived
				+= new HttpBindClient.XMPPCheckConfigMessageReceivedEventHandler(OnXMPPCheckConfigMessageReceived);
			HttpBindClient.Instance.XmppUpdate += new HttpBindClient.XmppUpdateHandler(OnXMPPUpdateMessageReceived);

			workerThread = new TriggeredThreadUsingDelegates("CheckConfigAdapter");
			// Queue size and delegate are set before Start so the worker has its settings and
			// handler in place before it can run a task.
			workerThread.MaxQueueSize = 1;
			workerThread.ExecuteTask += new ExecuteTaskDelegate(ExecuteCheckConfig);
			workerThread.Logger = logger;
			workerThread.Start();
		}
		/// <summary>
		/// Worker callback for every queued item. It expects the object array built by the
		/// enqueuing methods: index 0 holds the config items or null, and index 1 holds the XMPP
		/// flag.
		/// </summary>
		private void ExecuteCheckConfig(object arg)
		{
			try      
			{
				if (this.logger.IsDebugEnabled) this.logger.Debug("ExecuteCheckConfig - begin");
				// If arg is not an object array this cast throws, and the outer catch logs it and
				// skips the run.
				object[] args = (object[])arg;
                T_CheckConfig[] configItems;
				try
				{
                    configItems = (T_CheckConfig[])args[0];
				}
				catch(Exception e)
				{
					if(this.logger.IsErrorEnabled) this.logger.Error("Error getting the configItems argument in ExecuteCheckConfig(...): " + e);
					// A bad first element falls back to null, which makes DoCheckConfig fetch the
					// list from the server instead of giving up.
					configItems = null;
				}
				bool isXMPP;
				try
				{
					isXMPP = (bool)args[1];
				}
				catch(Exception e)
				{
					if(this.logger.IsErrorEnabled) this.logger.Error("Error getting the isXMPP argument in ExecuteCheckConfig(...): " + e);
					// A missing or non-bool flag is treated as a non-XMPP request.
					isXMPP = false;
				}
				DoCheckConfig(configItems, isXMPP);
			}
			catch (Exception e)
			{
				if (this.logger.IsErrorEnabled) this.logger.Error("Exception caught in ExecuteCheckConfig: ", e);
			}
			finally
			{
				if (this.logger.IsDebugEnabled) this.logger.Debug("ExecuteCheckConfig - end");
			}
		}

		/// <summary>
		/// This is only called when the association thread starts up.
		/// All other calls to get new configurations are made in reaction to XMPP <IsConfig> messages.
		/// </summary>
		/// <param name="notification">A notification object to be passed along the queue.</param>
		public void CheckConfig(Notification notification)
		{
			if (this.logger.IsDebugEnabled) this.logger.Debug("CheckConfig - begin");
			// The null items entry makes DoCheckConfig fetch the list from ServerProxy. The
			// notification goes to the worker's Enqueue together with the arguments.
			this.workerThread.Enqueue(new object[]{(T_CheckConfig)null, false}, notification);
			if (this.logger.IsDebugEnabled) this.logger.Debug("CheckConfig - end");
		}
		/// <summary>
		/// This is only called when another part of the code needs to force an IsConfig directly to the server,
		/// rather than waiting for an XMPP <IsConfig>.
		/// </summary>
		/// <param name="configType">Specifies which ConfigType to request the configuration settings for.</param>
		public void ForceGetConfig(CheckConfigAdapter.ConfigType configType)
		{
			if (this.logger.IsInfoEnabled) this.logger.InfoFormat("ForceGetConfig(\"{0}\") - begin", configType);
			// Raised synchronously on the caller's thread. It does not go through
			// DealWithCheckConfigData, so knownCheckConfigValues is not checked or updated and the
			// type is reported even if its signature is unchanged.
			this.NewCheckConfigDataReceived(new CheckConfigAdapter.ConfigType[] { configType }, false);
			if (this.logger.IsInfoEnabled) this.logger.Info("ForceGetConfig - end");
		}

		public delegate void NewCheckConfigDataReceivedEventHandler(
			ConfigType[] configTypes,
			bool isXMPP
		);
		/// <summary>
		/// Receives only the types whose signature changed. The same handler also gets the single
		/// type from ForceGetConfig.
		/// </summary>
		public event NewCheckConfigDataReceivedEventHandler NewCheckConfigDataReceived;

		public AgentLog Logger
		{
			get{return logger;}
			set
			{
				logger = value;
				// Kept in step so the worker thread logs through the same logger as the adapter.
				this.workerThread.Logger = value;
			}
		}

		private void OnXMPPCheckConfigMessageReceived(T_KeyValuePair[] checkConfigData)
		{
			if(this.logger.IsInfoEnabled) this.logger.Info("OnXMPPCheckConfigMessageReceived - begin");
			if(checkConfigData != null)
				this.workerThread.Enqueue(new object[]{Array.ConvertAll(checkConfigData, kv => new T_CheckConfig { configtype = kv.Key, signature = kv.Value }), true});
			if(this.logger.IsInfoEnabled) this.logger.Info("OnXMPPCheckConfigMessageReceived - end");
		}

		/// <summary>
		/// Handle IsConfig pushed through XMPP
		/// </summary>
		/// <param name="xmppMsg">XMPP message</param>
		private void OnXMPPUpdateMessageReceived(string xmppMsg)
		{
			// A plain substring test on the raw message text: any message containing this exact
			// element counts as an IsConfig notice. Other update messages are ignored.
			if(xmppMsg.IndexOf("<messageid>1</messageid>") != -1)
			{
				if (this.Logger.IsInfoEnabled) this.Logger.Info("Received a XmppUpdate for IsConfig.  Full message: " + xmppMsg);
				// A null items entry with the XMPP flag set, so the worker fetches the full list
				// from the server and reports the result as XMPP-triggered.
				this.workerThread.Enqueue(new object[]{null, true});
			}
		}

		/// <summary>
		/// Only runs on CheckConfigAdapter thread
		/// </summary>
		private void DoCheckConfig(T_CheckConfig[] configItems, bool isXMPP)
		{
			// Allows up to three server calls (i = 0, 1, 2). A delay comes only after the first
			// two failures, with the retry number passed as the delay multiplier.
			int retryCount = 2;
			if (this.logger.IsWarnEnabled) this.logger.Info("DoCheckConfig - begin");

			if (configItems == null) // configItems might have been passed from the XMPP control message
			{
                for (int i = 0; i <= retryCount; i++)
                {
				    if (logger.IsDebugEnabled)
                        logger.Debug("Must call ServerProxy.CheckConfig because configItems is null.");
                    // A null reply fails ValidateApplianceID just as a reply for another appliance
                    // does, so it is retried too.
                    configItems = ServerProxy.Instance.CheckConfig();

                    // Verify ApplianceID
                    if (ValidateApplianceID(configItems)) {
                        break;
                    } else {
                        // Cleared so that, after the last failed attempt, the null check below
                        // logs the failure and no data is processed.
                        configItems = null;
                        if (i < retryCount) {
                            delayCheckConfigRetry(i);
                        }
                    }
                }
                if (configItems == null)
                {
                    logger.GlobalTrace("ValidateApplianceID failed too many times. Giving up.");
                }
                
			}
			else
			{
				this.logger.GlobalTrace("No need to call ServerProxy.CheckConfig because configItems is not null. (This should not happen.)");
                foreach (T_CheckConfig checkConfig in configItems)
                {
                    this.logger.ErrorFormat("Config Type: {0} Signature: {1}", checkConfig.configtype, checkConfig.signature);
                }
			}

			// Skipped when every attempt failed validation, so neither the event nor the Backup
			// Manager checks run on that cycle.
			if (configItems != null)
				DealWithCheckConfigData(configItems, isXMPP);

			if (this.logger.IsWarnEnabled) this.logger.Info("DoCheckConfig - end");
		}

        /// <summary>
        /// Waits a random amount of time for the CheckConfig retry
        /// </summary>
        /// <param name="retryMultiplier">Multiplier that increases wait time for each retry.</param>
        private void delayCheckConfigRetry(int retryMultiplier)
        {
            // The seed is the current millisecond plus one (1 to 1000), so Random instances
            // created in the same millisecond give the same delay.
            Random rnd = new Random(DateTime.Now.Millisecond + 1);
            // The upper bound of Next is exclusive, so retry 0 waits 5 to 9 seconds and retry 1
            // waits 5 to 19 seconds.
            int remainingDelay = (int)rnd.Next(5, 10 + (retryMultiplier*10));

            int delay = remainingDelay;
            // Sleeps in chunks of at most five seconds and logs each chunk. For example, 12
            // seconds runs as 5 (7 left), 5 (2 left), then 2. The whole delay blocks the worker
            // thread, so queued work waits.
            while (delay > 0)
            {
                if (delay > 5)
                {
                    delay = delay - 5;
                    logger.DebugFormat("delayCheckConfigRetry: sleeping for {0}, remaining time {1}", 5, delay);
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
                }
                else
                {
                    logger.DebugFormat("delayCheckConfigRetry: sleeping for {0}, remaining time {1}", delay, 0);
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(delay));
                    delay = 0;
                }
            }
        }

        /// <summary>
        /// Validates that the ApplianceConfigCheck response contains the same ApplianceID
        ///  as the currently running appliance.
        /// </summary>
        /// <param name="configItems">CheckConfig Response</param>
        /// <returns></returns>
        private bool ValidateApplianceID(T_CheckConfig[] configItems)
        {
            // Returns on the first entry whose configtype is ApplianceID, compared without regard
            // to case. The signature is compared by exact string match with this appliance's ID.
            if (configItems == null) { return false; }
            this.logger.Debug("CheckConfig results:");
            foreach (T_CheckConfig checkConfig in configItems)
            {
                this.logger.DebugFormat("Config Type: {0} Signature: {1}", checkConfig.configtype, checkConfig.signature);

                if (checkConfig.configtype.Equals("ApplianceID", StringComparison.OrdinalIgnoreCase))
                {
                    if (checkConfig.signature == ApplianceConfig.Instance.ApplianceID.ToString())
                    {
                        logger.Debug("ValidateApplianceID: ApplianceID validation successful");
                        return true;
                    }
                    else
                    {
                        logger.Error("ValidateApplianceID: ApplianceID in ApplianceCheckConfig response: " + checkConfig.signature);
                        logger.Error("ValidateApplianceID: ApplianceID for this appliance: " + ApplianceConfig.Instance.ApplianceID.ToString());
                        logger.Error("ValidateApplianceID: ApplianceID validation FAILED.");
                        logger.GlobalTrace("ValidateApplianceID: ApplianceID validation FAILED.");
                        return false;
                    }
                }
            }
            // If still here that means that an ApplianceID was not found.
            logger.GlobalTrace("ValidateApplianceID: ApplianceID not found in ApplianceCheckConfig response. Unable to validate.");
            // A reply with no ApplianceID entry counts as valid, so such a reply is processed
            // without a check.
            return true;
        }

        /// <summary>
        /// Runs once per batch: first it reduces the batch to one signature per type, then it
        /// filters by knownCheckConfigValues, raises the event, and finally evaluates the Backup
        /// Manager settings. Any exception in the first three steps lands in the outer catch, which
        /// skips the rest, including the Backup Manager step.
        /// </summary>
        private void DealWithCheckConfigData(IEnumerable<T_CheckConfig> checkConfigData, bool isXMPP)
		{
			try
			{
		
			  // Holds one entry per parsed config type with the highest signature in the batch.
			  // For ScanModule with signatures "12" and "11", 12 is kept and the type is reported
			  // at most once.
			  Dictionary<ConfigType, long> complexConfigTypes = new Dictionary<ConfigType, long>();
			  
			  foreach (T_CheckConfig checkConfig in checkConfigData)
			  {
				  T_KeyValuePair config = new T_KeyValuePair();
				  config.Key = checkConfig.configtype;
				  config.Value = checkConfig.signature;
				  ConfigType configType;
				  try
				  {
					  configType = (ConfigType)Enum.Parse(typeof(ConfigType), config.Key);
				  }
				  catch(Exception ex)
				  {
					  if(this.logger.IsErrorEnabled) this.logger.ErrorFormat("Unknown ConfigType received: {0}. {1}", config.Key, ex);
					  continue;
				  }

			      // Only fire the event once if this CheckConfig contains two or more occurrences of the same config type
                  if (complexConfigTypes.ContainsKey(configType))
                  {
                      // Signatures must parse as long. A non-numeric signature throws here, and
                      // the outer catch then drops the whole batch, so no event is raised for any
                      // type in it.
                      if (long.Parse(config.Value) > complexConfigTypes[configType])
                          complexConfigTypes[configType] = long.Parse(config.Value);
                  }
                  else
                  {
                      complexConfigTypes.Add(configType, long.Parse(config.Value));
                  }

			  }


			  // Types to report, filled in the order the dictionary enumerates them.
			  List<ConfigType> configTypesToProcess = new List<ConfigType>();
			  foreach (KeyValuePair<ConfigType, long> keyValuePair in complexConfigTypes)
			  {
                  if (this.logger.IsDebugEnabled) this.logger.DebugFormat("Key: {0} - Value: {1}", keyValuePair.Key, keyValuePair.Value);

                  if (keyValuePair.Key != ConfigType.RemoteSupportManager && keyValuePair.Key != ConfigType.VNC)
                  if (keyValuePair.Value == 0)
                  {
                      logger.WarnFormat("Ignoring Key: {0} because the timestamp value is 0.", keyValuePair.Key);
                  }

                  /* Handle GenericFiles only if this is a new timestamp */
                  if (keyValuePair.Key == ConfigType.GenericFiles)
                  {
                      // GenericFiles is handled on every batch that contains it, apart from the
                      // known-value check below. Only a timestamp different from the stored one
                      // updates ApplianceConfig and deletes the meta file.
                      long newGenericFilesTimestamp = keyValuePair.Value;
                      if (ApplianceConfig.Instance.GenericFilesTimestamp != newGenericFilesTimestamp)
                      {
                          if (logger.IsInfoEnabled) logger.InfoFormat("New GenericFiles timestamp received: {0}", newGenericFilesTimestamp);
                          ApplianceConfig.Instance.GenericFilesTimestamp = newGenericFilesTimestamp;

                          try
                          {
                              // A delete failure is logged as a warning and does not stop
                              // processing. The new timestamp has already been stored at this
                              // point.
                              string deletedFilePath = Utility.DeleteSISGenericFilesMetaFile();
                              if (logger.IsInfoEnabled)
                                  logger.InfoFormat("GenericFiles Meta file {0} was deleted successfully", deletedFilePath);
                          }
                          catch (Exception ex)
                          {
                              if (logger.IsWarnEnabled) logger.WarnFormat("Failed to delete GenericFiles Meta file from repository:" + ex.Message);
                          }
                      }
                      else
                      {
                          logger.InfoFormat("New GenericFilesTimestampValue matches ApplianceConfig GenericFilesTimestamp");
                      }
                  }

                  // AV1 - Ignore the AV1 Task Timestamp and always execute the new scan.
                  if (keyValuePair.Key == ConfigType.AV1Protection)
                  {
                      // Sent on every batch that contains AV1Protection, whether or not the
                      // signature changed.
                      AgentConfigManager.NotifyConfigValue("AV1Timestamp", keyValuePair.Value.ToString());
                  }

                  // if it's new
                  if (this.knownCheckConfigValues.ContainsKey(keyValuePair.Key))
                  {
                      // Any difference counts, so a lower signature than the stored one is also
                      // reported, and it replaces the stored value.
                      if (this.knownCheckConfigValues[keyValuePair.Key] != keyValuePair.Value)
                      {
                          configTypesToProcess.Add(keyValuePair.Key);
                          this.knownCheckConfigValues[keyValuePair.Key] = keyValuePair.Value;
                      }
                  }
                  else
                  {
                      // A type seen for the first time is always reported, so after startup the
                      // first batch reports every parsed type.
                      configTypesToProcess.Add(keyValuePair.Key);
                      this.knownCheckConfigValues[keyValuePair.Key] = keyValuePair.Value;
                  }
			 
			  }

			  if (configTypesToProcess.Count > 0)
			  {
                  // ApplianceConfig always brings Appliance with it, even when Appliance's own
                  // signature has not changed.
                  if (configTypesToProcess.Contains(ConfigType.ApplianceConfig) && !configTypesToProcess.Contains(ConfigType.Appliance))
                  {
                      configTypesToProcess.Add(ConfigType.Appliance); // Add Appliance so that if it always process both ApplianceConfig and Appliance if ApplianceConfig is there.
                  }

				  // With no subscriber, the changed signatures are still recorded in
				  // knownCheckConfigValues, so those changes are not reported on a later batch.
				  if (this.NewCheckConfigDataReceived != null)
				  {
                      if (this.logger.IsDebugEnabled)
                      {
                          this.logger.Debug("Raising the NewCheckConfigDataReceived event with the following config types:");
                          foreach (ConfigType configType in configTypesToProcess)
                              if (this.logger.IsDebugEnabled) this.logger.Debug(" - " + configType);
                      }
					  // Raised on the worker thread; handlers block further queued check-config
					  // work until they return.
					  this.NewCheckConfigDataReceived(configTypesToProcess.ToArray(), isXMPP);
				  }
			  }

              // Runs with the full batch, not only the changed types, so the Backup Manager state
              // is checked on every batch that gets this far.
              CheckIfServicesShouldBeEnabledOrDisabled(checkConfigData);
		    }
			catch(Exception e)
			{
				if (this.logger.IsErrorEnabled) this.logger.ErrorFormat("Caught Exception in DealWithCheckConfigData: {0}", e);
			}
		}

        /// <summary>
        /// Looks at BackupManager entries only. Complex values set the expected version, and
        /// properties set the frozen and enabled states. The loop stops after the first
        /// BackupManager entry with a non-empty properties array. Errors are logged and not
        /// rethrown.
        /// </summary>
        private void CheckIfServicesShouldBeEnabledOrDisabled(IEnumerable<T_CheckConfig> checkConfigData)
        {
            try
            {
                /* Programatically start / stop the Backup Manager Agent service which control the backup & related agents. */
                bool backupManagerServiceFound = false;

                // Each entry is parsed again on its own, so entries with unknown types are logged
                // a second time here.
                foreach (T_CheckConfig checkConfig in checkConfigData)
                {
                    T_KeyValuePair config = new T_KeyValuePair();
                    config.Key = checkConfig.configtype;
                    config.Value = checkConfig.signature;

                    ConfigType configType;
                    try
                    {
                        configType = (ConfigType)Enum.Parse(typeof(ConfigType), config.Key);
                    }
                    catch (Exception ex)
                    {
                        if (this.logger.IsErrorEnabled) this.logger.ErrorFormat("ERROR Unknown ConfigType received: {0}. {1}", config.Key, ex);
                        continue;
                    }

                    if (configType == ConfigType.BackupManager)
                    {
                        // Complex values are evaluated whether or not the entry has properties.
                        if (checkConfig.complexValues != null)
                        {
                            T_Config[] checkConfigComplexValuesArray = checkConfig.complexValues;
                            EvaluateBackupManagerComplexValues(checkConfigComplexValuesArray);
                        }
                        // Only a non-empty properties array counts as finding the Backup Manager
                        // service. An empty one still goes through the frozen check in the else
                        // branch.
                        if (checkConfig.properties != null && checkConfig.properties.Length > 0)
                        {
                            backupManagerServiceFound = true;

                            EvaluateBackupManagerProperties(checkConfig.properties);

                            /* let's figure out if we have to enable or disable the service. enabled/disabled setting is separate from the version signature of a ConfigType */
                            bool enabledOrDisabledServiceRequestFound = false;
                            
                            // The first property equal to "enabled" or "disabled" (ignoring case)
                            // decides, and later ones are not read.
                            foreach (string rawProperty in checkConfig.properties)
                            {
                                if (String.Compare(rawProperty, "enabled", true) == 0)
                                {
                                    enabledOrDisabledServiceRequestFound = true;

                                    // Enabling moves from Unknown or False to True. The
                                    // notification is sent only on that change, so a repeated
                                    // "enabled" does nothing.
                                    if ((IntegratedBackupConfig.Instance.Enabled == TriState.UnknownState || IntegratedBackupConfig.Instance.Enabled == TriState.FalseState))
                                    {
                                        IntegratedBackupConfig.Instance.Enabled = TriState.TrueState;
                                        AgentConfigManager.NotifyConfigValue("BackupManager", "true");

                                        logger.GlobalTraceFormat(" CheckIfServicesShouldBeDisabled() enabled case - {0} set to {1} ", "BackupManagerUpgrade", IntegratedBackupConfig.Instance.AllowUpgrade);
                                        logger.GlobalTraceFormat(" CheckIfServicesShouldBeDisabled() enabled case - {0} set to {1} ", "BackupManager", "true");
                                        logger.GlobalTraceFormat(" CheckIfServicesShouldBeDisabled() enabled case - TConfig values: {0}", T_CheckConfig_ToString(checkConfigData));

                                    }
                                    break;
                                }
                                else if (String.Compare(rawProperty, "disabled", true) == 0)
                                {
                                    enabledOrDisabledServiceRequestFound = true;

                                    // Disabling acts only from True, so an Unknown state stays
                                    // Unknown when "disabled" arrives.
                                    if (IntegratedBackupConfig.Instance.Enabled == TriState.TrueState)
                                    {
                                        IntegratedBackupConfig.Instance.Enabled = TriState.FalseState;
                                        AgentConfigManager.NotifyConfigValue("BackupManager", "false");

                                        logger.GlobalTraceFormat(" CheckIfServicesShouldBeDisabled() disabled case - {0} set to {1} ", "BackupManagerUpgrade", IntegratedBackupConfig.Instance.AllowUpgrade);
                                        logger.GlobalTraceFormat(" CheckIfServicesShouldBeDisabled() disabled case - {0} set to {1} ", "BackupManager", "false");
                                        logger.GlobalTraceFormat(" CheckIfServicesShouldBeDisabled() disabled case - TConfig values: {0}", T_CheckConfig_ToString(checkConfigData));

                                    }
                                    break;
                                }
                            } // end foreach

                            if (!enabledOrDisabledServiceRequestFound)
                            {
                                if (this.logger.IsErrorEnabled)
                                {
                                    this.logger.Error(" CheckIfServicesShouldBeDisabled() enabled/disabled property not found, no action taken.");
                                    logger.ErrorFormat(" CheckIfServicesShouldBeDisabled() missing Backup Manager entry - TConfig values: {0}", T_CheckConfig_ToString(checkConfigData));
                                }
                            }
                            // Ends the scan of entries, so later BackupManager entries in the same
                            // batch are not looked at.
                            break;
                        }
                        else // end if properties != null && checkConfig.properties.Length > 0
                        {
                            if (checkConfig.properties != null)
                            {
                                string[] checkConfigPropertiesArray = checkConfig.properties;
                                EvaluateBackupManagerProperties(checkConfigPropertiesArray);
                            }
                        }
                    } // end if (configType == ConfigType.BackupManager)
                }

                // Also logged when BackupManager entries exist but none has a non-empty properties
                // array.
                if (!backupManagerServiceFound && logger.IsErrorEnabled)
                {
                    logger.Error(" CheckIfServicesShouldBeDisabled() -- Backup Manager ConfigType was not found.");
                }
            }
            catch (Exception ex)
            {
                if (this.logger.IsErrorEnabled) this.logger.ErrorFormat(" *** ERROR: Failed to check if service should be disabled on enabled. Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Builds a text dump for logs: a leading blank line, then one line per entry with its
        /// type, signature and non-null properties. An exception during the walk is appended to the
        /// text and not thrown.
        /// </summary>
        private static string T_CheckConfig_ToString(IEnumerable<T_CheckConfig> checkConfigData)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("");
            try
            {
                foreach (T_CheckConfig checkConfigEntry in checkConfigData)
                {
                    string displayEntry = String.Empty;
                    if (checkConfigEntry.configtype != null) displayEntry = displayEntry + "[configtype: " + checkConfigEntry.configtype + "]";
                    if (checkConfigEntry.signature != null) displayEntry = displayEntry + " [signature: " + checkConfigEntry.signature + "]";
                    /* properties */
                    if (checkConfigEntry.properties != null && checkConfigEntry.properties.Length > 0)
                    {
                        foreach (string rawProperty in checkConfigEntry.properties)
                        {
                            if (rawProperty != null) displayEntry = displayEntry + " [property: " + rawProperty + "]";
                        }
                    }
                    sb.AppendLine(displayEntry);
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("Exception Caught in T_CheckConfig_ToString(...): " + ex.Message);
                sb.AppendLine(ex.StackTrace);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sends a frozen change only when the state would flip. "frozen" (ignoring case) with the
        /// current state False sends true. With no such send and the current state True, it sends
        /// false. The local Frozen value is not set here, unlike Enabled above.
        /// </summary>
        private void EvaluateBackupManagerProperties(string[] propertiesOfTheService)
        {
            try
            {
                // Set only when the "true" notification was actually sent.
                bool foundFrozenEntry = false;
                if (propertiesOfTheService != null)
                {
                    foreach (string rawProperty in propertiesOfTheService)
                    {
                        if (String.Compare(rawProperty, "frozen", true) == 0)
                        {
                            if (IntegratedBackupConfig.Instance.Frozen == TriState.FalseState)
                            {
                                AgentConfigManager.NotifyConfigValue("BackupManagerFrozen", "true");
                                foundFrozenEntry = true;
                            }
                        }
                    }
                }

                if (!foundFrozenEntry && IntegratedBackupConfig.Instance.Frozen == TriState.TrueState)
                {
                    AgentConfigManager.NotifyConfigValue("BackupManagerFrozen", "false");
                }
            }
            catch (Exception ex)
            {
                if (this.logger.IsErrorEnabled) this.logger.ErrorFormat(" *** ERROR: Failed to evaluate Backup Manager properties. {0}", ex.Message);
            }
        }

        /// <summary>
        /// Stores the first value of the entry keyed "Version" (ignoring case) as the expected
        /// Backup Manager version, and only when it differs from the stored one. A value that is
        /// not a string throws at the cast and is logged by the catch.
        /// </summary>
        private void EvaluateBackupManagerComplexValues(T_Config[] complexValuesArray)
        {
            try
            {
                if (complexValuesArray != null)
                {

                    foreach (T_Config entry in complexValuesArray)
                    {
                        if (String.Compare(entry.key1, "Version", true) == 0)
                        {
                            if (entry.values != null && entry.values[0] != null)
                            {
                                if (IntegratedBackupConfig.Instance.BackupManageVersionExpectedByDravoVik == null || !IntegratedBackupConfig.Instance.BackupManageVersionExpectedByDravoVik.Equals(entry.values[0]))
                                {
                                    IntegratedBackupConfig.Instance.BackupManageVersionExpectedByDravoVik = (String)entry.values[0];
                                    logger.InfoFormat(" *** NOTE: Setting Backup Manage version expected by N-Central to:. {0}", entry.values[0]);

                                }
                                
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (this.logger.IsErrorEnabled) this.logger.ErrorFormat(" *** ERROR: Failed to evaluate Backup Manager Complex Values. {0}", ex.Message);
            }

        }

		#region IDisposable Members

		/// <summary>
		/// Stops the worker thread. The HttpBindClient subscriptions made in the constructor stay
		/// in place.
		/// </summary>
		public void Dispose()
        {
            if (this.logger.IsWarnEnabled) this.logger.Warn("Dispose - begin");
            this.workerThread.Stop();

            if (this.logger.IsWarnEnabled) this.logger.Warn("Dispose - end");
        }

		#endregion

        /// <summary>
        /// Produces one "Type = signature" line per known type, in dictionary order. It reads the
        /// map the worker thread writes to.
        /// </summary>
        internal string GetConfigTypeSignatures()
        {
            StringWriter sw = new StringWriter();
            foreach (KeyValuePair<ConfigType, long> keyValuePair in this.knownCheckConfigValues)
            {
                sw.WriteLine("{0} = {1}", keyValuePair.Key, keyValuePair.Value);
            }
            return sw.ToString();
        }

        // Test
        public class Test
        {
            /// <summary>
            /// Console-backed logger shared by the harness methods below.
            /// </summary>
            static AgentLog logger =
              new AgentConsoleLogger(new AgentConsoleILogImplementation());

            /// <summary>
            /// Runs the harness, which never returns, so the lines after RunTest are not reached.
            /// </summary>
            static void Main(string[] args)
            {
                RunTest(null);
                Console.WriteLine("Done");
                Console.ReadLine();
            }

            /// <summary>
            /// Points the adapter's logger at the console, starts CriticalThreads and subscribes a
            /// printing handler, then feeds a fabricated check-config message every four seconds
            /// without end.
            /// </summary>
            public static void RunTest(string[] args)
            {
                CheckConfigAdapter.Instance.Logger = logger;
                CriticalThreads.Instance.Logger = logger;
                CriticalThreads.Instance.Start();
                CheckConfigAdapter.Instance.NewCheckConfigDataReceived += new CheckConfigAdapter.NewCheckConfigDataReceivedEventHandler(Instance_NewCheckConfigDataReceived);
                // Each pass builds three pairs. "Repository" has no ConfigType member, so
                // DealWithCheckConfigData logs and skips it. The random values make ManagementTask
                // look changed on most passes.
                while (true)
                {
                    List<T_KeyValuePair> configs = new List<T_KeyValuePair>();
                    T_KeyValuePair config1 = new T_KeyValuePair();
                    config1.Key = "Repository";
                    config1.Value = (new Random().Next()).ToString();
                    T_KeyValuePair config2 = new T_KeyValuePair();
                    config2.Key = ConfigType.ScanTask.ToString();
                    config2.Value = "whatever";
                    T_KeyValuePair config4 = new T_KeyValuePair();
                    config4.Key = ConfigType.ManagementTask.ToString();
                    config4.Value = (new Random().Next()).ToString();

                    configs.Add(config1);
                    configs.Add(config2);
                    configs.Add(config4);
                    // Called directly, as the XMPP handler would be, so the array is queued and
                    // processed on the worker thread without a server call.
                    CheckConfigAdapter.Instance.OnXMPPCheckConfigMessageReceived(configs.ToArray());
                    System.Threading.Thread.Sleep(4000);
                }
            }

            /// <summary>
            /// The handler subscribed in RunTest; it prints each reported type followed by two
            /// blank lines.
            /// </summary>
            static void Instance_NewCheckConfigDataReceived(ConfigType[] configTypes, bool isXMPP)
            {
                Console.WriteLine("Got some new config types to get the config for:");
                foreach (ConfigType configType in configTypes)
                    Console.WriteLine("Next config type: " + configType);
                Console.WriteLine();
                Console.WriteLine();
            }

            /// <summary>
            /// Logs the reported types at debug level, with begin and end lines at warn level.
            /// </summary>
            static void OnNewCheckConfigDataReceived(ConfigType[] configTypes, bool isXMPP)
            {
                if (logger.IsWarnEnabled) logger.Warn("OnNewCheckConfigDataReceived - begin");
                logger.Debug("Handling the NewCheckConfigDataReceived event with the following config types:");
                foreach (ConfigType configType in configTypes)
                    if (logger.IsDebugEnabled)
                        logger.Debug(" - " + configType);
                if (logger.IsWarnEnabled) logger.Warn("OnNewCheckConfigDataReceived - end");
            }
        }

        /// <summary>
        /// Feeds a batch with a duplicated type straight into DealWithCheckConfigData on the
        /// calling thread, bypassing the worker.
        /// </summary>
        private class TestRemovingDuplicateCheckConfigData
        {
            static void Main(string[] args)
            {
                List<T_CheckConfig> configs = new List<T_CheckConfig>();
                T_CheckConfig config1 = new T_CheckConfig();
                config1.configtype = ConfigType.ScanModule.ToString();
                config1.signature = "12";
                configs.Add(config1);
                
                T_CheckConfig config2 = new T_CheckConfig();
                config2.configtype = ConfigType.AV1Protection.ToString();
                config2.signature = "22";
                configs.Add(config2);
                
                T_CheckConfig config3 = new T_CheckConfig();
                config3.configtype = ConfigType.ScanModule.ToString();
                config3.signature = "11";
                configs.Add(config3);

                T_CheckConfig config4 = new T_CheckConfig();
                config4.configtype = ConfigType.DiscoveryJob.ToString();
                config4.signature = "33";
                configs.Add(config4);

                
                // With empty known values, ScanModule (kept at 12, not 11), AV1Protection and
                // DiscoveryJob are all reported if a handler is attached; AV1Timestamp is sent as
                // 22, and the Backup Manager check logs that no such entry was found.
                CheckConfigAdapter.Instance.DealWithCheckConfigData(configs, false);


                Console.WriteLine("Done");
                Console.ReadLine();
            }
        }
    }
}

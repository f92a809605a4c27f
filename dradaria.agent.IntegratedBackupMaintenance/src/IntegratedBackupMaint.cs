/*
 * Runs Backup Manager upkeep on one background worker thread. Each cycle reads the installed
 * versions and uninstalls when the service is switched off. Otherwise it installs the product or
 * an update as the evaluator decides, then applies the licence and the waiting profile. The worker
 * waits on stopRequested and wakeUp with a CYCLE_MINUTES timeout, and both configuration handlers
 * set wakeUp. cycleLock spans every cycle and also guards the worker field in Start and Stop;
 * configLock guards the waiting profile, which the setter, the configuration handler and the cycle
 * all reach.
 */
using System;
using System.IO;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.Configuration;
using log4net;
using ncCoreBackupClientLib;

namespace dradaria.agent.IntegratedBackupMaintenance
{
    /// <summary>
    /// Keeps Backup Manager installed, up to date, licensed and configured while the server has
    /// the BackupManager service enabled, and removes it when the server disables it. A cycle runs
    /// at Start, every CYCLE_MINUTES after, and whenever the BackupManager configuration changes;
    /// a frozen Backup Manager is left as it is. A new profile (IntegratedBackupD2DConfig) is
    /// applied as soon as the configuration change is announced.
    /// </summary>
    public class IntegratedBackupMaint
    {
        /// <summary>
        /// Where the installation stands; persisted in IntegratedBackupConfig.
        /// </summary>
        public enum IntegratedBackupInstallationStatus
        {
            /// <summary>
            /// The value is stored on IntegratedBackupConfig.Instance by
            /// SetInstallationStatusIfRequired.
            /// </summary>
            NotInstalled,
            Downloading,
            Installing,
            Installed,
            InstallationFailed,
            Uninstalling,
            Uninstalled,
            UninstallationFailed
        }

        /// <summary>
        /// The actions of a cycle, in the order of IntegratedBackupConfig.ErrorMessageTypes.
        /// </summary>
        public enum IntegratedBackupInstallationCurrentAction
        {
            /// <summary>
            /// ToString of each value is the errorType key given to IntegratedBackupErrorManager,
            /// whose threshold lookup matches it case-insensitively against the entries of
            /// ErrorMessageTypes.
            /// </summary>
            Downloading,
            InitialValidation,
            Installing,
            Uninstalling,
            ApplyingConfig,
            ApplyLicense,
            ApplyBranding,
            CheckingReboot
        }

        private const string CONFIG_KEY = "BackupManager";
        private const string FROZEN_KEY = "BackupManagerFrozen";
        /// <summary>
        /// Compared with the result of InstallOrUpgradeEvaluator.ActionRequired; any other result
        /// means neither installer runs in that cycle.
        /// </summary>
        private const string MAIN_INSTALLER = "MAININSTALLER";
        private const string UPDATE_INSTALL = "UPDATEINSTALL";
        /// <summary>
        /// Upper bound between cycles; a signal on wakeUp or stopRequested ends the wait earlier.
        /// </summary>
        private const int CYCLE_MINUTES = 30;

        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(IntegratedBackupMaint)));
        /// <summary>
        /// The single instance; since the constructor is private, both configuration handlers are
        /// registered exactly once.
        /// </summary>
        private static readonly IntegratedBackupMaint instance = new IntegratedBackupMaint();

        /// <summary>
        /// The one backup engine client shared by every cycle, profile application and uninstall.
        /// </summary>
        private readonly BackupClient engine = new BackupClient();
        /// <summary>
        /// AutoResetEvent: several Set calls made before the worker waits collapse into one extra
        /// cycle.
        /// </summary>
        private readonly AutoResetEvent wakeUp = new AutoResetEvent(false);
        /// <summary>
        /// ManualResetEvent: it stays signalled after Stop, so the worker's next wait returns at
        /// once; Start resets it.
        /// </summary>
        private readonly ManualResetEvent stopRequested = new ManualResetEvent(false);
        private readonly object cycleLock = new object();
        /// <summary>
        /// Separate from cycleLock so a configuration handler can apply the profile without waiting
        /// for cycleLock; RunCycle takes it inside cycleLock, and no shown code takes them in the
        /// opposite order.
        /// </summary>
        private readonly object configLock = new object();
        private Thread worker;
        /// <summary>
        /// Null until the setter receives a profile; it is not cleared once applied,
        /// IsProfileApplied records that instead.
        /// </summary>
        private IntegratedBackupD2DConfig integratedBackupD2DConfig;

        private IntegratedBackupMaint()
        {
            // Registered in the private constructor, so the handlers exist before Start and stay
            // registered after Stop.
            AgentConfigManager.RegisterConfigItem(CONFIG_KEY, OnBackupManagerConfig);
            AgentConfigManager.RegisterConfigItem(FROZEN_KEY, OnBackupManagerFrozen);
        }

        public static IntegratedBackupMaint Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The backup engine configuration of the server's profile, waiting to be applied; setting
        /// it marks the profile as not applied.
        /// </summary>
        public IntegratedBackupD2DConfig IntegratedBackupD2DConfig
        {
            get
            {
                lock (configLock)
                {
                    return integratedBackupD2DConfig;
                }
            }
            set
            {
                lock (configLock)
                {
                    integratedBackupD2DConfig = value;
                    // Resetting IsProfileApplied and saving it is what lets
                    // ApplyD2DConfigIfRequired hand the new profile over; the setter itself never
                    // applies it.
                    IntegratedBackupConfig.Instance.IsProfileApplied = false;
                    IntegratedBackupConfig.Instance.Save();
                }
            }
        }

        public void Start()
        {
            lock (cycleLock)
            {
                // A second Start while a worker exists does nothing.
                if (worker != null)
                {
                    return;
                }
                // A previous Stop left stopRequested set; without this reset the new worker would
                // leave its loop right after its first cycle.
                stopRequested.Reset();
                worker = new Thread(Run);
                worker.Name = "IntegratedBackupMaint";
                // A background thread does not keep the process alive when Stop is never called.
                worker.IsBackground = true;
                worker.Start();
            }
            if (logger.IsInfoEnabled) logger.Info("IntegratedBackupMaint started.");
        }

        /// <summary>
        /// Stops the cycles; a running cycle is finished first.
        /// </summary>
        public void Stop()
        {
            Thread running;
            lock (cycleLock)
            {
                // Taking cycleLock waits for a running cycle to end, and clearing worker lets a
                // later Start create a fresh thread.
                running = worker;
                worker = null;
            }
            if (running != null)
            {
                // The worker sees this at its next wait, where WaitAny returns index 0 and the
                // loop ends; Join then waits for the thread to exit.
                stopRequested.Set();
                running.Join();
            }
            if (logger.IsInfoEnabled) logger.Info("IntegratedBackupMaint stopped.");
        }

        /// <summary>
        /// Records a new installation status; a change is new installation information for the
        /// Backup Manager status scan.
        /// </summary>
        public void SetInstallationStatusIfRequired(IntegratedBackupInstallationStatus status)
        {
            // Only a change updates LastNewInstallationInfoAvailableTime; repeating the current
            // status leaves that time alone. Nothing is saved here.
            if (IntegratedBackupConfig.Instance.InstallationStatus != status)
            {
                if (logger.IsInfoEnabled) logger.InfoFormat("Installation status {0} -> {1}", IntegratedBackupConfig.Instance.InstallationStatus, status);
                IntegratedBackupConfig.Instance.InstallationStatus = status;
                IntegratedBackupConfig.Instance.LastNewInstallationInfoAvailableTime = DateTime.Now;
            }
        }

        private void OnBackupManagerConfig(string key, string value)
        {
            // The value is ignored: the profile is tried at once, then wakeUp starts a full cycle,
            // which tries again after any installation.
            ApplyD2DConfigIfRequired();
            wakeUp.Set();
        }

        private void OnBackupManagerFrozen(string key, string value)
        {
            // Only the text true, in any letter case, freezes; any other value, null included,
            // unfreezes.
            bool frozen = String.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            IntegratedBackupConfig.Instance.Frozen = frozen ? TriState.TrueState : TriState.FalseState;
            // The freeze time is when this handler ran, not a time taken from the value.
            IntegratedBackupConfig.Instance.FrozenDateTime = frozen ? (DateTime?)DateTime.Now : null;
            if (logger.IsInfoEnabled) logger.InfoFormat("Backup Manager frozen: {0}", frozen);
            wakeUp.Set();
        }

        private void Run()
        {
            // stopRequested comes first, so WaitAny reports 0 for it even when wakeUp is signalled
            // too.
            WaitHandle[] handles = new WaitHandle[] { stopRequested, wakeUp };
            // The do-while runs one cycle at once on start. It loops again on wakeUp (index 1) or
            // on timeout, and ends only on stopRequested.
            do
            {
                try
                {
                    RunCycle();
                }
                catch (Exception e)
                {
                    // Catching every exception keeps the worker alive; the failed cycle runs again
                    // at the next wake-up or after CYCLE_MINUTES.
                    if (logger.IsErrorEnabled) logger.Error("IntegratedBackupMaint cycle failed.", e);
                }
            }
            while (WaitHandle.WaitAny(handles, TimeSpan.FromMinutes(CYCLE_MINUTES)) != 0);
        }

        private void RunCycle()
        {
            lock (cycleLock)
            {
                IntegratedBackupConfig config = IntegratedBackupConfig.Instance;
                // Versions are read before any decision; a product Major version of 0 counts as
                // not installed.
                D2DInstalledVersionInfo installed = D2DInstalledVersionInfo.Read(engine);

                // Only TrueState proceeds. FalseState with an installed product uninstalls it, and
                // any other state changes nothing.
                if (config.Enabled != TriState.TrueState)
                {
                    if (config.Enabled == TriState.FalseState && installed.IsInstalled)
                    {
                        Uninstall();
                    }
                    return;
                }
                // The freeze is checked after the enabled check, so a disabled product is still
                // uninstalled while frozen; otherwise installs, licence and profile all stop.
                if (config.Frozen == TriState.TrueState)
                {
                    if (logger.IsInfoEnabled) logger.InfoFormat("Backup Manager is frozen since {0}; nothing is changed.", config.FrozenDateTime);
                    return;
                }

                IntegratedBackupDownloader.Instance.ReCacheGenericFileInfo();
                InstallOrUpgradeEvaluator evaluator = new InstallOrUpgradeEvaluator(logger, installed);
                string action = evaluator.ActionRequired();
                if (action == MAIN_INSTALLER)
                {
                    InstallProduct(evaluator, installed);
                }
                else if (action == UPDATE_INSTALL)
                {
                    InstallUpdate(installed);
                }

                // Re-read after any install so the licence and profile steps see the result; a
                // failed first install leaves IsInstalled false and skips them.
                installed = D2DInstalledVersionInfo.Read(engine);
                if (installed.IsInstalled)
                {
                    // This replaces an InstallationFailed set by a failed upgrade whenever some
                    // version is still installed.
                    SetInstallationStatusIfRequired(IntegratedBackupInstallationStatus.Installed);
                    // Recomputed each cycle by a fresh evaluator over the re-read versions, and
                    // stored as text.
                    config.InstalledComponentVersion = new InstallOrUpgradeEvaluator(logger, installed).GetComponentVersionOnCatalogMatched().ToString();
                    // Licence first, then profile; each returns early when nothing changed since
                    // it was last applied.
                    ApplyLicenseIfRequired();
                    ApplyD2DConfigIfRequired();
                }
            }
        }

        private void InstallProduct(InstallOrUpgradeEvaluator evaluator, D2DInstalledVersionInfo installed)
        {
            // An installed version the evaluator rejects for upgrade stays in place, as does a
            // machine failing the system requirements; neither case sets a status or an error.
            if (installed.IsInstalled && !evaluator.IsCurrentVersionSupportedForUpgrade())
            {
                return;
            }
            if (!evaluator.SystemRequirementsMatched())
            {
                return;
            }

            IntegratedBackupDownloader downloader = IntegratedBackupDownloader.Instance;
            bool is64Bit = ApplianceConfig.Instance.Is64Bit;
            // Downloading is recorded before the call, so each outcome below moves the status on
            // from it.
            SetInstallationStatusIfRequired(IntegratedBackupInstallationStatus.Downloading);
            IntegratedBackupDownloadValidator.DownLoadStatus status = downloader.DownloadInstaller(installed.ProductVersion, IntegratedBackupConfig.Instance.AllowUpgrade, is64Bit);
            string installer = Path.Combine(IntegratedBackupDownloadValidator.GetIntegratedBackupDir(), downloader.INSTALLER);
            // Success alone is not enough: the installer file must also exist in the Integrated
            // Backup directory.
            if (status != IntegratedBackupDownloadValidator.DownLoadStatus.Success || !File.Exists(installer))
            {
                // NotRequired is no error: the status falls back to Installed or NotInstalled by
                // what the machine has, and any earlier Downloading error is left as it is.
                if (status == IntegratedBackupDownloadValidator.DownLoadStatus.NotRequired)
                {
                    SetInstallationStatusIfRequired(installed.IsInstalled ? IntegratedBackupInstallationStatus.Installed : IntegratedBackupInstallationStatus.NotInstalled);
                    return;
                }
                // Repeated failures keep the first failure time, so after the configured hours the
                // state moves from WARN to the Downloading threshold state.
                IntegratedBackupErrorManager.Instance.SetErrorMessage(IntegratedBackupInstallationCurrentAction.Downloading.ToString(), "The Backup Manager installer could not be downloaded.");
                SetInstallationStatusIfRequired(IntegratedBackupInstallationStatus.InstallationFailed);
                return;
            }
            IntegratedBackupErrorManager.Instance.ClearErrorMessage(IntegratedBackupInstallationCurrentAction.Downloading.ToString());

            SetInstallationStatusIfRequired(IntegratedBackupInstallationStatus.Installing);
            try
            {
                Version version = downloader.GetInstallerSISVersion(is64Bit);
                engine.InstallProduct(installer, version);
                IntegratedBackupErrorManager.Instance.ClearErrorMessage(IntegratedBackupInstallationCurrentAction.Installing.ToString());
                SetInstallationStatusIfRequired(IntegratedBackupInstallationStatus.Installed);
                if (logger.IsInfoEnabled) logger.InfoFormat("Backup Manager {0} installed.", version);
            }
            catch (Exception e)
            {
                // Any exception from the version lookup or the engine becomes an Installing error
                // carrying its message.
                IntegratedBackupErrorManager.Instance.SetErrorMessage(IntegratedBackupInstallationCurrentAction.Installing.ToString(), e.Message);
                SetInstallationStatusIfRequired(IntegratedBackupInstallationStatus.InstallationFailed);
            }
        }

        private void InstallUpdate(D2DInstalledVersionInfo installed)
        {
            IntegratedBackupDownloader downloader = IntegratedBackupDownloader.Instance;
            IntegratedBackupDownloadValidator.DownLoadStatus status = downloader.DownloadUpdateInstaller(installed.UpdateVersion, IntegratedBackupConfig.Instance.AllowUpgrade, ApplianceConfig.Instance.Is64Bit);
            // Returns before any error change; unlike InstallProduct, this method never touches
            // the installation status.
            if (status == IntegratedBackupDownloadValidator.DownLoadStatus.NotRequired)
            {
                return;
            }
            // A null UPDATE_INSTALLER gives an empty name; the path is then the directory itself,
            // File.Exists reports false, and it counts as a failed download.
            string update = Path.Combine(IntegratedBackupDownloadValidator.GetIntegratedBackupDir(), downloader.UPDATE_INSTALLER ?? String.Empty);
            if (status != IntegratedBackupDownloadValidator.DownLoadStatus.Success || !File.Exists(update))
            {
                IntegratedBackupErrorManager.Instance.SetErrorMessage(IntegratedBackupInstallationCurrentAction.Downloading.ToString(), "The Backup Manager update could not be downloaded.");
                return;
            }
            IntegratedBackupErrorManager.Instance.ClearErrorMessage(IntegratedBackupInstallationCurrentAction.Downloading.ToString());

            try
            {
                int result = engine.InstallUpdate(update, downloader.GetPatchSISVersion());
                if (result == IntegratedBackupConsts.D2DPATCH_ACTIVE_JOB_INPROGRESS)
                {
                    // A backup job in progress is recorded as an Installing error with its own
                    // message, not as a failure code.
                    IntegratedBackupErrorManager.Instance.SetErrorMessage(IntegratedBackupInstallationCurrentAction.Installing.ToString(), IntegratedBackupConsts.D2D_UPDATE_APPLY_SKIP_BKUP_INPROGRESS);
                }
                else if (result == 0 || result == IntegratedBackupConsts.D2DPATCH_ALREADY_INSTALL)
                {
                    // Code 0 and already-installed both count as success; the time marks new
                    // installation info without changing the status.
                    IntegratedBackupErrorManager.Instance.ClearErrorMessage(IntegratedBackupInstallationCurrentAction.Installing.ToString());
                    IntegratedBackupConfig.Instance.LastNewInstallationInfoAvailableTime = DateTime.Now;
                }
                else
                {
                    // Any other code is kept in the error text, e.g. code 5 gives "ended with code
                    // 5".
                    IntegratedBackupErrorManager.Instance.SetErrorMessage(IntegratedBackupInstallationCurrentAction.Installing.ToString(), "The Backup Manager update ended with code " + result);
                }
            }
            catch (Exception e)
            {
                IntegratedBackupErrorManager.Instance.SetErrorMessage(IntegratedBackupInstallationCurrentAction.Installing.ToString(), e.Message);
            }
        }

        /// <summary>
        /// Downloads and applies the licence of the configured edition when it or the catalog's
        /// licence version changed since the last one applied.
        /// </summary>
        private void ApplyLicenseIfRequired()
        {
            string action = IntegratedBackupInstallationCurrentAction.ApplyLicense.ToString();
            try
            {
                IntegratedBackupConfig config = IntegratedBackupConfig.Instance;
                IntegratedBackupDownloader downloader = IntegratedBackupDownloader.Instance;
                string catalogVersion = downloader.GetLicenseFileSISVersion().ToString();
                // Both the edition and the catalog licence version must equal what was last
                // applied to skip the download.
                if (config.AppliedLicenseType == config.LicenseType && catalogVersion.Equals(config.AppliedLicenseVersion))
                {
                    return;
                }

                string versionApplied;
                // The file asked for is the edition name plus .zip, e.g. Advanced.zip for edition
                // Advanced; versionApplied is filled by the download.
                IntegratedBackupDownloadValidator.DownLoadStatus status = downloader.DownloadLicenseFile(config.LicenseType + ".zip", config.LicenseType, out versionApplied);
                if (status != IntegratedBackupDownloadValidator.DownLoadStatus.Success)
                {
                    IntegratedBackupErrorManager.Instance.SetErrorMessage(action, "The Backup Manager licence could not be downloaded.");
                    return;
                }
                // The engine is given the OLF folder; the applied fields are saved only after this
                // call returns, so a throwing call leaves the comparison above unequal and the
                // licence is tried again.
                engine.ApplyLicense(IntegratedBackupDownloadValidator.GetIntegratedBackupOLFDir());
                config.AppliedLicenseType = config.LicenseType;
                config.AppliedLicenseVersion = versionApplied;
                config.Save();
                IntegratedBackupErrorManager.Instance.ClearErrorMessage(action);
                if (logger.IsInfoEnabled) logger.InfoFormat("Backup Manager licence {0} {1} applied.", config.LicenseType, versionApplied);
            }
            catch (Exception e)
            {
                IntegratedBackupErrorManager.Instance.SetErrorMessage(action, e.Message);
            }
        }

        /// <summary>
        /// Hands the waiting profile to the backup engine when Backup Manager is enabled, not
        /// frozen and installed.
        /// </summary>
        private void ApplyD2DConfigIfRequired()
        {
            string action = IntegratedBackupInstallationCurrentAction.ApplyingConfig.ToString();
            lock (configLock)
            {
                IntegratedBackupConfig config = IntegratedBackupConfig.Instance;
                // Nothing happens without a waiting profile, once it is applied, or unless Backup
                // Manager is enabled and not frozen.
                if (integratedBackupD2DConfig == null || config.IsProfileApplied
                    || config.Enabled != TriState.TrueState || config.Frozen == TriState.TrueState)
                {
                    return;
                }
                try
                {
                    // Needed because the configuration handler can run before the first install;
                    // the profile then waits for a cycle that finds the product installed.
                    if (!D2DInstalledVersionInfo.Read(engine).IsInstalled)
                    {
                        if (logger.IsInfoEnabled) logger.Info("Backup Manager is not installed yet; the profile waits.");
                        return;
                    }
                    engine.ApplyConfiguration(integratedBackupD2DConfig);
                    // Marked applied and saved only after ApplyConfiguration returns; an exception
                    // leaves it unapplied for the next attempt.
                    config.IsProfileApplied = true;
                    config.Save();
                    IntegratedBackupErrorManager.Instance.ClearErrorMessage(action);
                    if (logger.IsInfoEnabled) logger.Info("Backup Manager profile applied.");
                }
                catch (Exception e)
                {
                    IntegratedBackupErrorManager.Instance.SetErrorMessage(action, e.Message);
                }
            }
        }

        private void Uninstall()
        {
            SetInstallationStatusIfRequired(IntegratedBackupInstallationStatus.Uninstalling);
            try
            {
                engine.Uninstall();
                // The profile is marked not applied and the applied licence version cleared, so a
                // later install goes through those steps again.
                IntegratedBackupConfig.Instance.IsProfileApplied = false;
                IntegratedBackupConfig.Instance.AppliedLicenseVersion = "";
                IntegratedBackupConfig.Instance.Save();
                IntegratedBackupErrorManager.Instance.ClearErrorMessage(IntegratedBackupInstallationCurrentAction.Uninstalling.ToString());
                SetInstallationStatusIfRequired(IntegratedBackupInstallationStatus.Uninstalled);
            }
            catch (Exception e)
            {
                IntegratedBackupErrorManager.Instance.SetErrorMessage(IntegratedBackupInstallationCurrentAction.Uninstalling.ToString(), e.Message);
                // A failed uninstall runs again on the next cycle while the service stays switched
                // off and the product installed.
                SetInstallationStatusIfRequired(IntegratedBackupInstallationStatus.UninstallationFailed);
            }
        }
    }
}

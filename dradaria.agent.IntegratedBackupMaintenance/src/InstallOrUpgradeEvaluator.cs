/*
 * Decides whether the backup product needs a full installer, a hotfix or nothing, by comparing the
 * installed product and update versions against the installer and patch versions from the
 * downloader's SIS lookups, and against a catalog component version capped by the version
 * N-central expects. The constructor stores both installed versions and then parses the N-central
 * value and calls SetUpgradeFlag, which itself runs ActionRequired, so the installed versions must
 * be in place first. The result of that evaluation is written back to the shared
 * IntegratedBackupConfig singleton as AllowUpgrade. Other public checks report whether the product
 * is present, whether its version may be upgraded and whether there is enough disk space; a failed
 * requirements check also records a failure status on IntegratedBackupMaint.
 */
using System;
using dradaria.agent.framework;
using SISRepository.Xmls;
using SISRepository;
using dradaria.agent.framework.util;
using dradaria.agent.framework.Communication.DataStructures;
using dradaria.agent.framework.Communication;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using ncCoreBackupClientLib;

namespace dradaria.agent.IntegratedBackupMaintenance
{
    /// <summary>
    /// Compares the installed product and update versions with the catalog and the version expected
    /// by N-central to decide between MAININSTALLER, UPDATEINSTALL or NONE.
    /// </summary>
    class InstallOrUpgradeEvaluator
    {
        private AgentLog logger;
        /// <summary>
        /// Both installed versions are assigned only in the constructor. Later calls compare
        /// against that snapshot, so a new evaluator is needed after an install changes them.
        /// </summary>
        private Version currentlyInstalledVersion;
        private Version currentlyInstalledUpdateVersion;

        //default assigned to 0
        private Version DravoVikExpectedVersionParsed = new Version("0.0.0.0");

        public InstallOrUpgradeEvaluator(AgentLog _logger, D2DInstalledVersionInfo InstalledVersion)
        {
            this.logger = _logger;
            this.currentlyInstalledVersion = InstalledVersion.ProductVersion;
            this.currentlyInstalledUpdateVersion = InstalledVersion.UpdateVersion;
            // Must stay after the two assignments above, because SetUpgradeFlag calls
            // ActionRequired, which reads both installed versions.
            SetDravoVikExpectedVersionParsed();
        }

        /// <summary>
        /// Public, so it can be run again. Each call re-reads the config value and reruns
        /// SetUpgradeFlag against the same installed versions.
        /// </summary>
        public void SetDravoVikExpectedVersionParsed()
        {
            if (this.logger.IsInfoEnabled)
            {
                this.logger.InfoFormat("DravoVikExpectedVersionParsed: Value received from N-central:{0} , InstalledComponentVersionInConfig: {1}", IntegratedBackupConfig.Instance.BackupManageVersionExpectedByDravoVik, IntegratedBackupConfig.Instance.InstalledComponentVersion);
            }

            try
            {
                if (!string.IsNullOrEmpty(IntegratedBackupConfig.Instance.BackupManageVersionExpectedByDravoVik))
                {
                    // Example: "9.5" parses to Major 9, Minor 5; "abc" throws FormatException and
                    // falls into the catch below.
                    DravoVikExpectedVersionParsed = new Version(IntegratedBackupConfig.Instance.BackupManageVersionExpectedByDravoVik);
                }
                // Runs only after a successful parse. A malformed expected version skips the flag
                // update and leaves the default 0.0.0.0.
                SetUpgradeFlag();
            }
            catch (Exception e)
            {
                // Exceptions from SetUpgradeFlag land here as well, including any from the SIS
                // lookups inside ActionRequired, and they are only logged at info level.
                if (this.logger.IsInfoEnabled)
                {
                    this.logger.InfoFormat("DravoVikExpectedVersionParsed: not able to parse the BackupManageVersionExpectedByDravoVik. Exception:{0}", e);
                }
            }
        }
        
        private void SetUpgradeFlag()
        {
            // When N-central names a version and no action is needed, upgrades are turned off. In
            // every other case they are turned back on.
            if (DravoVikExpectedVersionParsed.Major > 0 && ActionRequired().Equals("NONE", StringComparison.OrdinalIgnoreCase))
            {
                if (IntegratedBackupConfig.Instance.AllowUpgrade)
                {
                    if (this.logger.IsWarnEnabled)
                    {
                        this.logger.WarnFormat("SetUpgradeFlag: Set AllowUpdate to {0} based on DravoVikExpectedVersionParsed:{1}", false, DravoVikExpectedVersionParsed);
                    }
                    IntegratedBackupConfig.Instance.AllowUpgrade = false;
                }
            }
            else if (!IntegratedBackupConfig.Instance.AllowUpgrade)
            {
                if (this.logger.IsWarnEnabled)
                {
                    this.logger.WarnFormat("SetUpgradeFlag: Set AllowUpdate to {0} based on DravoVikExpectedVersionParsed:{1}", true, DravoVikExpectedVersionParsed);
                }
                IntegratedBackupConfig.Instance.AllowUpgrade = true;
            }

        }

        public bool NewVersionFoundOnSIS()
        {
            // The installer lookup is chosen by architecture, unlike the patch lookup below, which
            // takes no argument.
            Version versionOnSIS = IntegratedBackupDownloader.Instance.GetInstallerSISVersion(ApplianceConfig.Instance.Is64Bit);
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("CurrentVersion from SIS: {0}", versionOnSIS);
            }
            // Any difference, including a lower version on SIS, counts as new.
            if (!currentlyInstalledVersion.Equals(versionOnSIS))
            {
                return true;
            }
            return false;
        }

        public bool NewPatchFoundInSIS()
        {
            Version PatchVersionOnSIS = IntegratedBackupDownloader.Instance.GetPatchSISVersion();

            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("Current PatchVersion from SIS: {0}", PatchVersionOnSIS);
            }

            // A null patch version means there is no patch, so this returns false.
            if ((PatchVersionOnSIS != null) && !(currentlyInstalledUpdateVersion.Equals(PatchVersionOnSIS)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when a version is installed and the registry ProductName equals the
        /// expected name, ignoring case.
        /// </summary>
        public bool IsBranovikD2DInstalled()
        {
            Boolean branovikD2D_Installed = false;
            string nComInstalledProduct = "Backup Manager";
            // Major 0 means nothing is installed, so the registry check is skipped.
            if (currentlyInstalledVersion.Major > 0)
            {
                try
                {
                    // Reads the ProductName value under the LocalMachine hive; a missing value
                    // gives null and leads to false.
                    string productName = RegistryUtil.ReadRegKey64(RegistryUtil.Hive.LocalMachine, @"SOFTWARE\CA\CA ARCserve D2D\Customization", "ProductName");
                    if ((productName != null) && productName.Equals(nComInstalledProduct, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch (System.Exception e)
                {
                    // A registry failure is logged and falls through to the false result rather
                    // than propagating.
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("IsBranovikD2DInstalled() Failed. Exception: {0}", e);
                    }
                }
            }
            if (logger.IsWarnEnabled)
            {
                logger.Warn("IsBranovikD2DInstalled() return FALSE.");
            }
            // The variable is never changed, so every path that reaches here returns false.
            return branovikD2D_Installed;
        }

        public bool IsCurrentVersionSupportedForUpgrade()
        {
            bool isCurrentVersionSupportedForUpgrade = false;
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("InstallationRequired() Found previous installed version: {0}. Checking to see if upgrade is supported.", currentlyInstalledVersion.ToString());
            }
            string supportedVersionsForUpgrade = IntegratedBackupConfig.Instance.UpgradeSupportedVersions;
            string[] supportedVersionStringArray = supportedVersionsForUpgrade.Split(new Char[] { ',' });
            Version supportedVersion = null;
            // The SIS installer version is used only in the log message below and does not affect
            // the result.
            Version installerSISVersion = IntegratedBackupDownloader.Instance.GetInstallerSISVersion(ApplianceConfig.Instance.Is64Bit);
            foreach (string supportedVersionString in supportedVersionStringArray)
            {
                supportedVersion = new Version(supportedVersionString);
                if (currentlyInstalledVersion == supportedVersion)
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("InstallationRequired() Found version {0} which supports an upgrade to version {1} which is on SIS.", currentlyInstalledVersion.ToString(), installerSISVersion.ToString());
                    }
                    isCurrentVersionSupportedForUpgrade = true;
                    break;
                }
            }
            if (!isCurrentVersionSupportedForUpgrade)
            {
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("InstallationRequired() Currently installed version, which is {0}, is not supported for an upgrade. The supported versions for an upgrade are: {1}", currentlyInstalledVersion.ToString(), supportedVersionsForUpgrade);
                }
                return false;
            }
            return true;
        }

        public bool SystemRequirementsMatched()
        {
            // Short-circuit: the disk check runs only when the OS check passes.
            if (CheckOS() && CheckDiskAvailability())
            {
                return true;
            }
            // Records the failure under the Installing action and marks the installation as failed
            // before returning false.
            IntegratedBackupErrorManager.Instance.SetErrorMessage(IntegratedBackupMaint.IntegratedBackupInstallationCurrentAction.Installing.ToString(), IntegratedBackupConsts.D2D_SYS_REQUIREMENT_NOT_MET);
            IntegratedBackupMaint.Instance.SetInstallationStatusIfRequired(IntegratedBackupMaint.IntegratedBackupInstallationStatus.InstallationFailed);
            return false;
        }

        private bool CheckOS()
        {
            //OS check is disabled and no longer supported.
            return true;
        }

        private bool CheckDiskAvailability()
        {
            double availableDiskSpaceBytes = 0;
            try
            {
                // If the query fails, the available space stays 0, so the check below reports too
                // little space.
                availableDiskSpaceBytes = Utility.GetSystemDriveAvailableDiskSpace_Bytes();
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled) logger.ErrorFormat("Error occured while calculating the DiskSpace Availability continue the installation. Exception: {0}", e);
            }
            
            // Converts bytes to MB. Example: 5368709120 bytes is 5120 MB.
            double availableDiskSpaceMB = availableDiskSpaceBytes / (1024 * 1024);
            // Exactly the minimum counts as enough. Example: with a minimum of 2048 MB, 2048
            // passes and 2047.9 fails.
            if (availableDiskSpaceMB < IntegratedBackupConfig.Instance.MinimumDiskRequiredInMB)
            {
                if (logger.IsWarnEnabled) logger.WarnFormat("Available disk space  {0} MB  is less than the required {1} MB, return False.", availableDiskSpaceMB, IntegratedBackupConfig.Instance.MinimumDiskRequiredInMB);
                return false;
            }
            return true;
        }
     
        public string ActionRequired()
        {
            string actionRequired = "NONE";
            // Both SIS lookups run on every call, even when the catalog check below ends in NONE.
            Version installerVersionOnSIS = IntegratedBackupDownloader.Instance.GetInstallerSISVersion(ApplianceConfig.Instance.Is64Bit);
            Version latestHotfixVersionOnSIS = IntegratedBackupDownloader.Instance.GetPatchSISVersion();

            Version componentVersionOnCatalog = GetComponentVersionOnCatalog();
            if (componentVersionOnCatalog.Major > 0)
            {
                // Acts only if N-central has set no version, the catalog version does not exceed
                // it, or nothing is installed yet. A full installer takes precedence over a
                // hotfix.
                if (DravoVikExpectedVersionParsed.Major == 0 || componentVersionOnCatalog <= DravoVikExpectedVersionParsed || currentlyInstalledVersion.Major == 0)
                {
                    // Example: N-central expects 9.0, the catalog says 9.5 and 9.0 is installed,
                    // so the guard above fails and the result is NONE. With nothing expected,
                    // installed 6.0 against SIS 6.5 gives MAININSTALLER.
                    if (currentlyInstalledVersion < installerVersionOnSIS)
                    {
                        actionRequired = "MAININSTALLER";
                    }
                    else if ((latestHotfixVersionOnSIS != null) && currentlyInstalledUpdateVersion < latestHotfixVersionOnSIS)
                    {
                        // Reached only when the installed product is not older than the SIS
                        // installer. A null hotfix version is skipped instead of compared.
                        actionRequired = "UPDATEINSTALL";
                    }
                }
            }
      
            // Logged at warn level on every call, including the call made from SetUpgradeFlag
            // during construction.
            if (logger.IsWarnEnabled)
            {
                logger.Warn("ActionRequired(): " + actionRequired);
            }

            return actionRequired;
        }



        
        private Version GetComponentVersionOnCatalog()
        {
            Version ComponentVersion = new Version("0.0.0.0");
            string ComponentVersionString = IntegratedBackupDownloader.Instance.GetInstalledComponentVersion();

            if (!string.IsNullOrEmpty(ComponentVersionString))
            {
                try
                {
                    ComponentVersion = new Version(ComponentVersionString);
                }
                catch (Exception e)
                {
                    if (this.logger.IsErrorEnabled)
                    {
                        this.logger.ErrorFormat("GetComponentVersionOnCatalog(): Exception :{0}", e);
                    }

                }
            }
            return ComponentVersion;
        }


        public Version GetComponentVersionOnCatalogMatched()
        {
            Version ComponentVersion = new Version("0.0.0.0");

            if (logger.IsInfoEnabled)
            {
                this.logger.InfoFormat("GetComponentVersionOnCatalogMatched(): currentlyInstalledVersion :{0}", this.currentlyInstalledVersion);
            }

            string ComponentVersionStringInstaller = IntegratedBackupDownloader.Instance.GetInstalledComponentVersion(this.currentlyInstalledVersion,"Installer");

            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("GetComponentVersionOnCatalogMatched(): Installer Component Version Available In Catalog :{0}, FileID:{1}", ComponentVersionStringInstaller,"Installer");
            }

            // Major 0 means no update is installed, so the update lookup is skipped and only the
            // installer result counts.
            if (this.currentlyInstalledUpdateVersion.Major > 0)
            {
                string ComponentVersionStringUpdate = IntegratedBackupDownloader.Instance.GetInstalledComponentVersion(this.currentlyInstalledUpdateVersion,"Update");

                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("GetComponentVersionOnCatalogMatched(): Update Component Version Available In Catalog :{0}, FileID:{1}", ComponentVersionStringUpdate, "Update");
                }

                if (!string.IsNullOrEmpty(ComponentVersionStringUpdate))
                {
                    // These parses are outside any try in this method, so a malformed catalog
                    // string here throws to the caller.
                    Version versionComponentUpdate = new Version(ComponentVersionStringUpdate);
                    // An empty installer lookup leaves this null, and any version compares greater
                    // than null, so the update version is then used.
                    Version versionComponentInstaller = string.IsNullOrEmpty(ComponentVersionStringInstaller) ? null : new Version(ComponentVersionStringInstaller);

                    if (versionComponentUpdate.CompareTo(versionComponentInstaller) > 0)
                    {
                        ComponentVersionStringInstaller = ComponentVersionStringUpdate;
                    }
                }
                
            }

            // If both lookups came back empty, the result stays 0.0.0.0.
            if (!string.IsNullOrEmpty(ComponentVersionStringInstaller))
            {
                try
                {
                    ComponentVersion = new Version(ComponentVersionStringInstaller);
                }
                catch (Exception e)
                {
                    if (this.logger.IsErrorEnabled)
                    {
                        this.logger.ErrorFormat("GetComponentVersionOnCatalog(): Exception :{0}", e);
                    }

                }
            }
            return ComponentVersion;
        }
    }
}

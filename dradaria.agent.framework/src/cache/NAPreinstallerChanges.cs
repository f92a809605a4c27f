/*
 * Keeps the shared ProbeRepositoryConfig singleton's installer path, server version and SHA1
 * checksum in step with a cached agent installer, and checks installer files against that
 * checksum. The one-argument UpdateCachedAgentData derives the path from the version and reads the
 * checksum from disk, while the two-argument form stores whatever the caller passes. IsValidAgent
 * and VerifyAndFixNAShareAgent only read the stored checksum, so they depend on an update having
 * run first. VerifyAndFixNAShareAgent hands the cached installer path to CreateNAShareLink to
 * rebuild the copy in the probe share folder. The update methods and CreateNAShareLink catch and
 * log exceptions instead of throwing them.
 */
using dradaria.agent.framework.Communication.APC;
using dradaria.agent.framework.util;

using System;
using System.IO;

namespace dradaria.agent.framework.cache
{
    internal class NAPreInstallerChanges
    {
        #region internal variables

        /// <summary>
        /// The logger is the only instance state, since every method reads and writes the config
        /// singleton.
        /// </summary>
        private readonly AgentLog _logger;

        #endregion

        #region constructors

        internal NAPreInstallerChanges(AgentLog logger)
        {
            _logger = logger;
        }

        #endregion

        #region internal methods
        /// <summary>
        /// Points the config at the installer for this version. The checksum is recomputed only
        /// when the path actually changes; a missing file clears it to null.
        /// </summary>
        internal void UpdateCachedAgentData(string version)
        {
            try
            {
                //For handling agent modules.
                if (_logger.IsInfoEnabled)
                    _logger.InfoFormat("UpdateCachedAgentData:Passed in Version:{0}", version);

                // Returning here leaves the path and checksum untouched, so a blank version never
                // clears the stored installer.
                if (string.IsNullOrEmpty(version))
                {
                    if (_logger.IsWarnEnabled)
                        _logger.Warn("UpdateCachedAgentData:Version is Null or Empty; returning.");
                    return;
                }

                string newLatestAgentInstallerPath = Utility.GetCachedAgentInstallerPath(version);

                // These messages are written at Info level but gated on Warn, so they show
                // whenever Warn is enabled.
                if (_logger.IsWarnEnabled)
                    _logger.InfoFormat("Old ProbeRepositoryConfig.Instance.LatestAgentInstallerPath:{0}", ProbeRepositoryConfig.Instance.LatestAgentInstallerPath);

                if (_logger.IsWarnEnabled)
                    _logger.InfoFormat("New LatestAgentInstallerPath:{0}", newLatestAgentInstallerPath);

                // The != is an ordinal, case-sensitive comparison, so the same path spelled in a
                // different case counts as a change. An unchanged path skips everything below, and
                // the checksum is kept even if the file on disk has changed since.
                if (ProbeRepositoryConfig.Instance.LatestAgentInstallerPath != newLatestAgentInstallerPath)
                {
                    // The path is stored before hashing, so later failures leave the new path
                    // paired with the old checksum.
                    ProbeRepositoryConfig.Instance.LatestAgentInstallerPath = newLatestAgentInstallerPath;

                    if (_logger.IsWarnEnabled)
                        _logger.InfoFormat("ProbeRepositoryConfig.Instance.LatestAgentInstallerPath updated to new value. Updating checksum.");

                    if (File.Exists(newLatestAgentInstallerPath))
                    {
                        string hashString = SHA1Helper.ComputeFileChecksum(newLatestAgentInstallerPath);

                        // A null or empty hash keeps the previous checksum, which now sits next to
                        // the new path.
                        if (!string.IsNullOrEmpty(hashString))
                        {
                            if (_logger.IsWarnEnabled)
                                _logger.InfoFormat("Old ProbeRepositoryConfig.Instance.LatestAgentSHA1CheckSum:{0}", ProbeRepositoryConfig.Instance.LatestAgentSHA1CheckSum);

                            if (_logger.IsWarnEnabled)
                                _logger.InfoFormat("New LatestAgentSHA1CheckSum:{0}", hashString);

                            if (ProbeRepositoryConfig.Instance.LatestAgentSHA1CheckSum != hashString)
                            {
                                ProbeRepositoryConfig.Instance.LatestAgentSHA1CheckSum = hashString;

                                if (_logger.IsWarnEnabled)
                                    _logger.InfoFormat("ProbeRepositoryConfig.Instance.LatestAgentSHA1CheckSum updated to new value.");
                            }
                        }
                        else
                        {
                            if (_logger.IsWarnEnabled)
                                _logger.InfoFormat("Checksum couldn't be calculated for file :{0}", newLatestAgentInstallerPath);
                        }
                    }
                    else
                    {
                        if (_logger.IsWarnEnabled)
                            _logger.Warn("Latest Agent not downloaded yet; update checksum to null.");

                        // Null makes IsValidAgent return false until the checksum is set again.
                        ProbeRepositoryConfig.Instance.LatestAgentSHA1CheckSum = null;
                    }
                }
            }
            catch (Exception e)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("Failed to update Agent Data:{0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Overwrites version, path and checksum without checking that the file exists or matches.
        /// </summary>
        internal void UpdateCachedAgentData(string version, string checksum)
        {
            try
            {
                //For handling agent modules.
                if (_logger.IsDebugEnabled)
                    _logger.DebugFormat("Update Agent Data:Version:{0}, Checksum:{1}", version, checksum);

                // The three values are set in this order, so if building the path throws,
                // ServerVersion is already changed and the checksum is not.
                ProbeRepositoryConfig.Instance.ServerVersion = version;
                ProbeRepositoryConfig.Instance.LatestAgentInstallerPath = Utility.GetCachedAgentInstallerPath(version);

                // A null or empty checksum is stored as given, and IsValidAgent then rejects every
                // file until the checksum is replaced.
                ProbeRepositoryConfig.Instance.LatestAgentSHA1CheckSum = checksum;

                if (_logger.IsDebugEnabled)
                    _logger.DebugFormat("Update Agent Data successful.");
            }
            catch (Exception e)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("Failed to update Agent Data:{0}", e.Message);
                }
            }
        }

        /// <summary>
        /// A file passes only when it is non-empty and its SHA1 equals the stored checksum,
        /// ignoring case. A missing stored checksum always fails.
        /// </summary>
        internal bool IsValidAgent(string agent)
        {
            // Nothing in this method catches exceptions, so an error from the File, FileInfo or
            // hashing calls reaches the caller.
            if (string.IsNullOrEmpty(agent))
            {
                return false;
            }

            if (!File.Exists(agent))
            {
                return false;
            }

            if (_logger.IsWarnEnabled)
                _logger.InfoFormat("Agent Installer exists:" + agent);

            FileInfo fileInfo = new FileInfo(agent);
            // An empty file is rejected before any hashing is done.
            if (fileInfo.Length == 0)
            {
                return false;
            }
            else if (_logger.IsWarnEnabled)
                _logger.InfoFormat("Agent Installer length > 0");


            if (_logger.IsWarnEnabled)
                _logger.InfoFormat("Checking checksum"); //Just for logging purposes.

            String fileChecksum = SHA1Helper.ComputeFileChecksum(agent);
            string checkSumPreinstaller = ProbeRepositoryConfig.Instance.LatestAgentSHA1CheckSum;

            if (_logger.IsWarnEnabled)
                _logger.InfoFormat("File checksum:{0} checkSumNAgent:{1}", fileChecksum, checkSumPreinstaller);

            if (!String.IsNullOrEmpty(fileChecksum) && !String.IsNullOrEmpty(checkSumPreinstaller))
            {
                // A case-insensitive compare: a stored "AB12" and a computed "ab12" give 0, so the
                // file passes.
                if (String.Compare(checkSumPreinstaller, fileChecksum, true) != 0)
                {
                    if (_logger.IsWarnEnabled)
                        _logger.InfoFormat("Check sum failed, expected check sum is:{0}", checkSumPreinstaller);
                }
                else
                {
                    return true;
                }
            }

            // This line is reached on a mismatch or when either checksum is null or empty.
            return false;
        }

        /// <summary>
        /// The link is named after the local file and placed in the probe share folder. Failures
        /// are logged as warnings and not rethrown.
        /// </summary>
        internal void CreateNAShareLink(string localPath)
        {
            try
            {
                // Only the file name of localPath is kept. For example, C:\cache\agent.exe gives
                // <share folder>\agent.exe.
                string nasharePath = Path.Combine(Utility.GetProbeShareFolder(), Path.GetFileName(localPath));

                NetShare testObj = new NetShare();
                testObj.CreateFileLink(_logger, nasharePath, localPath);
            }
            catch (Exception e)
            {
                if (_logger.IsWarnEnabled)
                    _logger.WarnFormat("Failed to create hard link in NAShare after download:{0}", e.Message);

            }
        }

        /// <summary>
        /// Returns true after recreating a missing link without checking whether it succeeded. A
        /// hash that cannot be computed leaves the existing file in place.
        /// </summary>
        internal bool VerifyAndFixNAShareAgent()
        {
            // This lookup runs outside the try, so exceptions from these Utility calls or
            // File.Exists reach the caller. Links are named from the cached path's file name, so
            // they land at this path only when that name equals GetAgentInstallerName.
            string naShareFileName = Path.Combine(Utility.GetProbeShareFolder(), Utility.GetAgentInstallerName());

            if (!File.Exists(naShareFileName))
            {
                CreateNAShareLink(ProbeRepositoryConfig.Instance.LatestAgentInstallerPath);
                return true;
            }
            try
            {
                string checkSumServer = ProbeRepositoryConfig.Instance.LatestAgentSHA1CheckSum;

                string checkSumNAgent = SHA1Helper.ComputeFileChecksum(naShareFileName);

                if (!String.IsNullOrEmpty(checkSumNAgent))
                {
                    // A null or empty stored checksum never compares equal to a computed hash, so
                    // it also leads to deleting the file and relinking.
                    if (String.Compare(checkSumServer, checkSumNAgent, true) != 0)
                    {
                        if (_logger.IsWarnEnabled)
                            _logger.InfoFormat("Check sum failed, expected check sum is:{0}", checkSumServer);

                        // The stale file is deleted first, because the link cannot be created over
                        // an existing file.
                        File.Delete(naShareFileName);

                        CreateNAShareLink(ProbeRepositoryConfig.Instance.LatestAgentInstallerPath);
                    }
                }
            }
            catch (Exception e)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("Failed to update Agent Data:{0}", e.Message);
                }

                // False is returned only when hashing, the compare or the delete throws. A relink
                // failure is logged inside CreateNAShareLink and still ends in true.
                return false;
            }

            return true;
        }

        #endregion
    }
}

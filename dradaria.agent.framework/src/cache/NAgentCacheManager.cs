/*
 * Manages a local cache of agent installer files kept in per-version subfolders under a "nagent"
 * folder inside the repository folder. CacheFolder finds or creates that root on first use, and
 * GetCachedAgentDirectory and GetCachedAgentPath build version-folder and file paths from it.
 * IsAgentCached checks a cached file's size and checksum against the expected version data.
 * ClearOldCache lists the subfolders and keeps those named with four numeric dotted parts. It
 * sorts them numerically with VersionComparer and deletes the lowest versions until at most
 * MaxCachedAgents remain.
 */
using dradaria.agent.framework.util;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace dradaria.agent.framework.cache
{
    /// <summary>
    /// Contains local state assuming normal operation (exactly one nagent installer),
    /// </summary>
    internal class NAgentCacheManager
    {
        // Magic numbers.
        private const int MaxCachedAgents = 6; // how many agents to leave at steady state, not including the installing one, plus 1 reserve slot

        private readonly AgentLog _logger;
        /// <summary>
        /// Set by CacheFolder once the folder is found or created; it stays null on failure, so the
        /// next read of CacheFolder tries again.
        /// </summary>
        private string _cacheFolder;

        public NAgentCacheManager()
        {
            _logger = new AgentLog(log4net.LogManager.GetLogger(typeof(NAgentCache)), null, null);
        }

        /// <summary>
        /// Returns the path to the nagent folder in the repo, assuming check passes.
        /// </summary>
        public string CacheFolder
        {
            get
            {
                // Only a successful lookup is cached, so while the value is null every access
                // repeats the existence check and the creation attempt.
                if (_cacheFolder == null)
                {
                    string repoPath = Utility.GetRepositoryFolder();
                    string nagentPath = Path.Combine(repoPath, "nagent");
                    if (Directory.Exists(nagentPath))
                    {
                        _cacheFolder = nagentPath;
                    }
                    else
                    {
                        // Try to create it.
                        try
                        {
                            Directory.CreateDirectory(nagentPath);
                            _cacheFolder = nagentPath;
                        }
                        catch (Exception e)
                        {
                            // Callers test CacheFolder for null, so leaving it null here makes
                            // them return early instead of building paths on a missing root.
                            _cacheFolder = null;
                            if (_logger.IsErrorEnabled)
                            {
                                _logger.ErrorFormat("CacheFolder => Failed to create nagent cache folder at location {0}", nagentPath);
                                _logger.ErrorFormat("CacheFolder => {0}", e.ToString());
                            }
                        }
                    }
                }

                return _cacheFolder;
            }
        }

        /// <summary>
        /// Returns true only when the file exists, its length equals av.FileSize and its checksum
        /// matches av.Checksum. When md5 is set, MD5 is tried first with SHA1 as a fallback;
        /// otherwise SHA1 is used alone.
        /// </summary>
        public bool IsAgentCached(NAgentVersion av, bool md5)
        {
            // With create false, a missing version folder is not made here; the path is still
            // built, and File.Exists decides.
            string filePath = GetCachedAgentPath(av, false);
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            if (!File.Exists(filePath))
            {
                return false;
            }

            // Verify file size.
            FileInfo fileInfo = new FileInfo(filePath);
            // The size check runs before hashing, so a file of the wrong length is rejected
            // without being read.
            if (fileInfo.Length != av.FileSize)
            {
                _logger.ErrorFormat("File size mismatch => {0}", av.FileSize);
                return false;
            }

            if (md5)
            {
                // Verify MD5.
                string md5Checksum = MD5Helper.encodeFile(filePath);
                // Dashes are stripped before the case-insensitive comparison, so a value like
                // "AB-CD" compares as "ABCD".
                md5Checksum = md5Checksum.Replace(@"-", string.Empty);

                if (!string.Equals(md5Checksum, av.Checksum, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.ErrorFormat("MD5 Checksum mismatch => {0}; will test SHA1.", av.Checksum);

                    // An MD5 mismatch is not final: the same expected checksum is tried as SHA1,
                    // so av.Checksum may hold either kind of digest.
                    if (!string.Equals(SHA1Helper.ComputeFileChecksum(filePath), av.Checksum, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.ErrorFormat("SHA1 Checksum mismatch => {0}", av.Checksum);
                        return false;
                    }
                }
            }
            else
            {
                if (!string.Equals(SHA1Helper.ComputeFileChecksum(filePath), av.Checksum, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.ErrorFormat("SHA1 Checksum mismatch => {0}", av.Checksum);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns null when no directory is available; with create true the version folder is
        /// created first.
        /// </summary>
        public string GetCachedAgentPath(NAgentVersion av, bool create)
        {
            string directory = GetCachedAgentDirectory(av, create);

            if (directory == null)
            {
                return null;
            }

            return Path.Combine(directory, av.FileName);
        }

        /// <summary>
        /// Example: with nine subfolders of which eight have valid names, the eight are sorted
        /// lowest version first and the two lowest are deleted, leaving six.
        /// </summary>
        public void ClearOldCache()
        {
            // Get list of existing cache directories.
            List<string> allDirs;
            if (!GetAllCachedAgentDirectories(out allDirs))
                return;

            // This early exit uses the raw count; invalid names are filtered out only when the
            // count exceeds the limit.
            if (allDirs.Count <= MaxCachedAgents)
                return;

            List<string> validatedDirs;
            // validatedDirs holds bare folder names, not full paths, and RemoveCachedAgent joins
            // each one back onto CacheFolder.
            GetValidatedCachedAgentDirectories(ref allDirs, out validatedDirs);
            if (validatedDirs.Count <= MaxCachedAgents)
                return;

            // Remove the oldest directories.
            validatedDirs.Sort(new VersionComparer());
            while (validatedDirs.Count > MaxCachedAgents)
            {
                if (!RemoveCachedAgent(validatedDirs[0]))
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat("ClearOldCache => Failed to remove {0}", validatedDirs[0]);
                    }
                }

                // The entry is dropped even when deletion failed, so the loop ends after exactly
                // Count minus MaxCachedAgents passes.
                validatedDirs.RemoveAt(0);
            }
        }

        /// <summary>
        /// Returns false when the root is unavailable, the folder does not exist or deletion
        /// throws. Path.Combine returns dir unchanged when it is already rooted, so a full path
        /// also works.
        /// </summary>
        public bool RemoveCachedAgent(string dir)
        {
            if (CacheFolder == null)
                return false;

            string fullPath = Path.Combine(CacheFolder, dir);

            if (!Directory.Exists(fullPath))
            {
                return false;
            }

            try
            {
                // The recursive delete removes the version folder together with every file inside
                // it.
                Directory.Delete(fullPath, true);
            }
            catch (Exception e)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("RemoveCachedAgent => Failed. {0}", e.ToString());
                }

                return false;
            }

            if (_logger.IsDebugEnabled)
            {
                _logger.DebugFormat("RemoveCachedAgent => Removed agent {0}", fullPath);
            }

            return true;
        }

        #region Internal

        /// <summary>
        /// With create false, the path is returned without any existence check. With create true,
        /// an existing folder is returned as is, and a failed creation yields null.
        /// </summary>
        internal string GetCachedAgentDirectory(NAgentVersion av, bool create)
        {
            if (CacheFolder == null)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error("GetCachedAgentDirectory => Null CacheFolder");
                }

                return null;
            }

            // Folders are named after av.Version. ClearOldCache ignores any name that does not
            // have four numeric dotted parts, so such folders are never pruned.
            string dirPath = Path.Combine(CacheFolder, av.Version);
            if (create)
            {
                if (Directory.Exists(dirPath))
                {
                    return dirPath;
                }

                // Create it.
                try
                {
                    Directory.CreateDirectory(dirPath);
                }
                catch (Exception e)
                {
                    _logger.ErrorFormat("GetCachedAgentDirectory => Failed to create nagent cache directory at location {0}", dirPath);
                    _logger.ErrorFormat("GetCachedAgentDirectory => {0}", e.ToString());
                    dirPath = null;
                }
            }

            return dirPath;
        }

        /// <summary>
        /// On failure this returns false with an empty, non-null list, so callers can use dirs
        /// without a null check.
        /// </summary>
        internal bool GetAllCachedAgentDirectories(out List<string> dirs)
        {
            if (CacheFolder == null)
            {
                dirs = new List<string>();
                return false;
            }

            try
            {
                // GetDirectories returns full paths rather than names, which is why the validator
                // splits off the last component.
                string[] d = Directory.GetDirectories(CacheFolder);
                dirs = new List<string>(d);
            }
            catch (Exception e)
            {
                if (_logger.IsErrorEnabled)
                {
                    _logger.ErrorFormat("GetAllCachedAgentDirectories => GetDirectories failed. {0}", e.ToString());
                }

                dirs = new List<string>();
                return false;
            }

            return true;
        }

        #endregion

        #region Private

        private void GetValidatedCachedAgentDirectories(ref List<string> allDirs, out List<string> validatedDirs)
        {
            validatedDirs = new List<string>();
            foreach (string dirPath in allDirs)
            {
                string[] pathComponents = dirPath.Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);

                if (pathComponents.Length > 0)
                {
                    if (IsValidDirectory(pathComponents[pathComponents.Length - 1]))
                        validatedDirs.Add(pathComponents[pathComponents.Length - 1]);
                    else
                    {
                        if (_logger.IsErrorEnabled)
                        {
                            _logger.ErrorFormat("GetValidatedCachedAgentDirectories => Invalid directory format {0}", dirPath);
                        }
                    }
                }
                else
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat("GetValidatedCachedAgentDirectories => Invalid directory format {0}", dirPath);
                    }
                }
            }
        }

        /// <summary>
        /// Tests that the directory name is in the form "^(\d+)(\.\d+)(\.\d+)(\.\d+)$".
        /// </summary>
        private bool IsValidDirectory(string dir)
        {
            bool isValid = true;
            // Empty entries are dropped, so repeated dots collapse and "1..2.3.4" still splits
            // into four parts.
            string[] pathComponents = dir.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);

            // Convert.ToInt32 will throw on non-numeric component, which we catch to leave the function
            // with isValid == FALSE;
            if (pathComponents.Length == 4)
            {
                foreach (string s in pathComponents)
                {
                    try
                    {
                        // The parsed value is discarded; the call only tests that each part
                        // converts. A part too large for Int32 also throws, which marks the name
                        // invalid.
                        int i = Convert.ToInt32(s);
                    }
                    catch (Exception)
                    {
                        isValid = false;
                    }
                }
            }
            else
            {
                // Names with three or five parts, such as 1.2.3 or 1.2.3.4.5, are rejected here.
                isValid = false;
            }

            return isValid;
        }

        private class VersionComparer : IComparer<string>
        {
            private readonly AgentLog _logger;

            public VersionComparer()
            {
                _logger = new AgentLog(log4net.LogManager.GetLogger(typeof(NAgentCache)), null, null);
            }

            public int Compare(string x, string y)
            {
                string[] xComponents = x.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                string[] yComponents = y.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);

                if (xComponents.Length < 4 || yComponents.Length < 4)
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat("Compare => Invalid version strings x:{0} y:{1}", x, y);
                    }

                    return 0;
                }

                // Compare each component.
                int compare = CompareString(xComponents[0], yComponents[0]);
                if (compare != 0)
                    return compare;

                compare = CompareString(xComponents[1], yComponents[1]);
                if (compare != 0)
                    return compare;

                compare = CompareString(xComponents[2], yComponents[2]);
                if (compare != 0)
                    return compare;

                compare = CompareString(xComponents[3], yComponents[3]);

                return compare;
            }

            private int CompareString(string a, string b)
            {
                int x;
                int y;
                try
                {
                    // Both parts share one try, so a failure on either makes this component
                    // compare as equal, and Compare moves on to the next component.
                    x = Convert.ToInt32(a);
                    y = Convert.ToInt32(b);
                }
                catch (Exception)
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat("CompareString => Failed to convert string to int a:{0} b:{1}", a, b);
                    }

                    return 0;
                }

                // Explicit comparisons keep the result at exactly -1, 0 or 1.
                if (x > y)
                    return 1;
                else if (x < y)
                    return -1;
                else
                    return 0;
            }
        }

        #endregion
    }
}

/*
 * Keeps a record of the files in the local repository folder and when each was last downloaded,
 * stored in RepositoryUsage.xml, and uses it to pick the least recently downloaded files to delete
 * when the folder is over a byte limit. FilePath and LastDownloaded are parallel lists: entry i in
 * one matches entry i in the other, and every add or remove changes both at the same index.
 * WalkRepository scans the folder at most once an hour and adds files it finds with
 * DateTime.MinValue, so they are the first picked for eviction. The public methods share one lock,
 * and each change is saved right away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using dradaria.agent.framework.Configuration;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.Communication.APC.ServerSide
{
    [ConfigurationFileAttribute("RepositoryUsage.xml", "../Repository")]
    public class ProbeRepositoryUsage : ConfigurationFile
    {
        /// <summary>
        /// Created during static initialization, so Load and the first folder walk run before any
        /// caller can reach Instance.
        /// </summary>
        private static readonly ProbeRepositoryUsage instance = new ProbeRepositoryUsage();
        /// <summary>
        /// The file names are compared ignoring case, so the usage file itself and the other listed
        /// file are never tracked or offered for deletion.
        /// </summary>
        private readonly string[] excludeList = { "RepositoryUsage.xml", "AV1Protection.xml" };

        [ConfigurationItem] 
        private List<string> FilePath = new List<string>();
        [ConfigurationItem]
        private List<DateTime> LastDownloaded = new List<DateTime>();
        /// <summary>
        /// Guards both lists for AddItem, UpdateItem, RemoveItem and GetExceedingItems.
        /// </summary>
        private object repositoryUsageLock = new object();
        /// <summary>
        /// Kept only in memory, so each new process walks the folder once on first use.
        /// </summary>
        private DateTime LastWalked = DateTime.MinValue;

		public static ProbeRepositoryUsage Instance
		{
			get { return instance; }
		}


		private ProbeRepositoryUsage()
		{
			this.Load();
            // The lists only make sense as pairs, so if Load leaves either list null or their
            // lengths differ, both are reset to empty and all stored history is dropped.
            if (FilePath == null || LastDownloaded == null || FilePath.Count != LastDownloaded.Count)
            {
                FilePath = new List<string>();
                LastDownloaded = new List<DateTime>();
            }
            WalkRepository();
		}

        private bool IsExcludedFile(string fileName)
        {
            bool exclude = false;
            foreach (string excludeFile in this.excludeList)
            {
                exclude = string.Compare(fileName, excludeFile, true) == 0;
                if ( exclude )
                {
                    break;
                }
            }
            return exclude;
        }

        private void WalkRepository()
        {
            try
            {
                // Walks only when more than an hour has passed, or when the clock has gone back
                // before the last walk. Without that second check, a clock set back would block
                // walks until it caught up again.
                if (  ( DateTime.Now > LastWalked.AddHours( 1 ) ) || ( DateTime.Now < LastWalked ))
                {
                    bool updated = false;
                    string[] currentFiles = Directory.GetFiles(Utility.GetRepositoryFolder());
                    foreach (string file in currentFiles)
                    {
                        string filename = Path.GetFileName(file);

                        if ( !this.IsExcludedFile(filename))
                        {
                            // Entries found by the walk are stored in sanitized form, while
                            // AddItem and UpdateItem store the caller's string as given. Contains
                            // compares the exact strings.
                            string filePath = Utility.SanitizePath(file);
                            if (!FilePath.Contains(filePath))
                            {
                                FilePath.Add(filePath);
                                LastDownloaded.Add(DateTime.MinValue);
                                updated = true;
                            }
                        }
                    }
                    if ( updated )
                    {
                        Save();
                    }
                    // Set only after a full walk. If the walk throws, the catch below skips this
                    // line, so the next call tries again.
                    LastWalked = DateTime.Now;
                }
            }
            catch
            {
              //ignore
            }
        }

        public void AddItem(string repositoryPath)
        {
            lock (this.repositoryUsageLock)
            {
                string filename = Path.GetFileName(repositoryPath);
                if (!this.IsExcludedFile(filename))
                {
                    // Walks first so that files already in the folder are recorded. A path that is
                    // already listed keeps its existing timestamp. This method does not refresh
                    // it.
                    WalkRepository();
                    if (!FilePath.Contains(repositoryPath))
                    {
                        FilePath.Add(repositoryPath);
                        LastDownloaded.Add(DateTime.Now);
                        Save();
                    }
                }
            }
        }

        public void UpdateItem(string repositoryPath)
        {
            lock (this.repositoryUsageLock)
            {
                string filename = Path.GetFileName(repositoryPath);
                if (!this.IsExcludedFile(filename))
                {
                    // Unlike AddItem, this method always sets the timestamp to now, either on the
                    // existing entry or on a new one, and it always saves.
                    WalkRepository();
                    if (FilePath.Contains(repositoryPath))
                    {
                        int item = FilePath.IndexOf(repositoryPath);
                        LastDownloaded[item] = DateTime.Now;
                    }
                    else
                    {
                        FilePath.Add(repositoryPath);
                        LastDownloaded.Add(DateTime.Now);
                    }
                    Save();
                }
            }
        }

        public void RemoveItem(string repositoryPath)
        {
            lock (this.repositoryUsageLock)
            {
                string filename = Path.GetFileName(repositoryPath);
                if ( !this.IsExcludedFile(filename))
                {
                    // Does not walk the folder. A path that is not listed is ignored and nothing
                    // is saved.
                    if (FilePath.Contains(repositoryPath))
                    {
                        int item = FilePath.IndexOf(repositoryPath);
                        FilePath.RemoveAt(item);
                        LastDownloaded.RemoveAt(item);
                        Save();
                    }
                }
            }
        }

        /// <summary>
        /// Sums the sizes of listed files that still exist, then, if that total is over maxBytes,
        /// takes entries oldest first until the bytes taken cover the excess. Example: maxBytes 100
        /// and a total of 150 give spaceNeeded 50. The first pick is a MinValue entry of 30 bytes,
        /// so 30 is released. The next oldest entry has 40 bytes, giving 70, which is at least 50,
        /// so the loop stops and returns those two paths. It only returns the paths and deletes
        /// nothing itself.
        /// </summary>
        public string[] GetExceedingItems(long maxBytes)
        {
            lock (this.repositoryUsageLock)
            {
                WalkRepository();
                long repositorySize = 0;

                foreach (string file in FilePath)
                {
                    try
                    {
                        if (File.Exists(file))
                        {
                            FileInfo fInfo = new FileInfo(file);
                            repositorySize = repositorySize + fInfo.Length;
                        }
                    }
                    catch
                    {
                    }
                }

                List<string> deletingFiles = new List<string>();

                long spaceNeeded = repositorySize - maxBytes;
                if (spaceNeeded > 0)
                {
                    long spaceReleased = 0;
                    int foundItem;
                    do
                    {
                        DateTime minDate = DateTime.MaxValue;
                        foundItem = -1;
                        for (int item = 0; item < LastDownloaded.Count; item++)
                        {
                            // Using <= means that when timestamps tie, the later index wins. Paths
                            // already chosen are skipped, so each pass picks a new entry.
                            if (LastDownloaded[item] <= minDate && !deletingFiles.Contains(FilePath[item]))
                            {
                                minDate = LastDownloaded[item];
                                foundItem = item;
                            }
                        }
                        try
                        {
                            if (foundItem != -1 && !deletingFiles.Contains(FilePath[foundItem]))
                            {
                                FileInfo fInfo = new FileInfo(FilePath[foundItem]);
                                spaceReleased = spaceReleased + fInfo.Length;
                                deletingFiles.Add(FilePath[foundItem]);
                            }
                        }
                        catch
                        {
                            // When reading the file's length throws, for example because the file
                            // no longer exists, the entry is dropped from both lists. The scan
                            // then runs again over the shorter lists. The removal is not saved
                            // here.
                            FilePath.RemoveAt(foundItem);
                            LastDownloaded.RemoveAt(foundItem);
                        }
                    } while (spaceReleased < spaceNeeded && foundItem != -1);
                }
                return deletingFiles.ToArray();
            }            
        }
    }
}

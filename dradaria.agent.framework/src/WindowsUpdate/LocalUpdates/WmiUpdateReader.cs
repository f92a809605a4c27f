/*
 * Lists installed hotfixes by querying the WMI class Win32_QuickFixEngineering and turns each row
 * into an InstalledUpdateRecord. Each record gets a KB-prefixed HotFixID, its Description as Name,
 * a release type, an install date and a caption, and then AutoCorrectKb runs on it. Records whose
 * Kb and Name both pass are accepted; the rest are rejected unless they carry an install date, in
 * which case they are accepted too. Accepted records then have their dates converted and the
 * origin WMI added, and both lists are written to the debug log.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace dradaria.agent.framework.WindowsUpdate.LocalUpdates
{
    public class WmiUpdateReader
    {
        private readonly AgentLog _logger;
        private readonly Utilities _ut;

        public WmiUpdateReader()
        {
            _logger = AgentLog.GetLogger(AgentLog.LoggerType.WindowsUpdate);
            _ut = new Utilities();
        }

        public List<InstalledUpdateRecord> GetInstalledUpdates()
        {
            var accepted = new List<InstalledUpdateRecord>();
            var rejected = new List<InstalledUpdateRecord>();
            var query = new ObjectQuery("select * from Win32_QuickFixEngineering");

            using (var searcher = new ManagementObjectSearcher(query))
            {
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject m in results)
                    {
                        var iur = new InstalledUpdateRecord
                        {
                            Kb = CorrectKb(GetHotFixIDSafe(m)),
                            Name = GetDescriptionSafe(m)
                        };
                        // Description is the fallback release type; a non-empty FixComments
                        // replaces it below.
                        iur.ReleaseType = iur.Name;

                        var fixComments = GetFixCommentsSafe(m);
                        if (!string.IsNullOrEmpty(fixComments))  //Fix for WUP not detecting wmi updates as screening out with Windows 6.x server O.S
                        {
                            iur.ReleaseType = fixComments;
                        }

                        iur.InstalledDate = GetInstalledOnSafe(m);
                        iur.Url = GetCaptionSafe(m);

                        // Runs after CorrectKb, so a HotFixID without KB gets the prefix first and
                        // is reworked only if it is still invalid.
                        iur.AutoCorrectKb();

                        if (iur.IsValidKb() && iur.IsValidName())
                        {
                            accepted.Add(iur);
                        }
                        else
                        {
                            rejected.Add(iur);
                        }

                    }  //foreach
                }
            } //using

            //   trick to detect incorrect entries
            var indexesForRemoval = new List<int>();
            // A record with any install date counts as a real update even when its Kb or Name
            // failed the checks, so only undated invalid records stay rejected.
            for (var i = 0; i < rejected.Count; i++)
            {
                if (!string.IsNullOrEmpty(rejected[i].InstalledDate))
                {
                    accepted.Add(rejected[i]);
                    indexesForRemoval.Add(i);
                }    
            }

            //   remove items from rejected that moved to accepted now
            for (var i = indexesForRemoval.Count - 1; i >= 0; i--)
            {
                // Removing from the highest index down keeps the lower stored indexes pointing at
                // the same records.
                rejected.RemoveAt(indexesForRemoval[i]);
            }


            //   convert WMI DateTime to .NET
            _ut.CorrectDateForWmi(ref accepted);
            // Passes WMI as the origin label for every accepted record.
            _ut.AddOrigin(ref accepted, "WMI");
            PrintUpdates(ref accepted, "WMI: Found following updates");
            PrintUpdates(ref rejected, "WMI: Rejected following updates");

           return accepted;
        }

        /// <summary>
        /// Adds KB only when the id contains no KB anywhere, in any case; for example, 4012212
        /// becomes KB4012212 while KB4012212 stays as it is. Null is returned unchanged.
        /// </summary>
        private string CorrectKb(string kb)
        {
            if (kb == null)
                return kb;

            var kbPresent = kb.IndexOf("KB", StringComparison.OrdinalIgnoreCase);
            if (kbPresent == -1)
                return "KB" + kb;

            return kb;
        }

        /// <summary>
        /// Each getter turns any exception, whether from the property lookup or the string cast,
        /// into null, so one bad property does not stop the scan.
        /// </summary>
        private string GetHotFixIDSafe(ManagementObject m)
        {
            try
            {
                return (string)m["HotFixID"];
            }
            catch (Exception)
            {
                return null;
            }
        }

        private string GetDescriptionSafe(ManagementObject m)
        {
            try
            {
                return (string) m["Description"];
            }
            catch (Exception)
            {
                return null;
            }
        }

        private string GetFixCommentsSafe(ManagementObject m)
        {
            try
            {
                return (string)m["FixComments"];
            }
            catch (Exception)
            {
                return null;
            }
        }

        private string GetInstalledOnSafe(ManagementObject m)
        {
            try
            {
                return (string) m["InstalledOn"];
            }
            catch (Exception)
            {
                return null;
            }
        }

        private string GetCaptionSafe(ManagementObject m)
        {
            try
            {
                return (string)m["Caption"];
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void PrintUpdates(ref List<InstalledUpdateRecord> iurs, string message)
        {
            // The whole method is skipped unless debug logging is on; records are numbered from 1.
            if (_logger.IsDebugEnabled == false) return;

            if (_logger.IsDebugEnabled)
                _logger.DebugFormat("WUR::PrintUpdates => ************ {0} ************", message);

            var i = 1;
            foreach (var iur in iurs)
            {
                _logger.DebugFormat("WUR::PrintUpdates => [{0}] [KB:{1}] [InstalledDate:{2}] [ReleaseType:{3}] [PackageName:{4}] [URL:{5}] [CurrentState:{6}] [Visibility:{7}] [Origin:{8}]", i, iur.Kb, iur.InstalledDate, iur.ReleaseType, iur.Name, iur.Url, iur.CurrentState, iur.Visibility, iur.Origin);
                i++;
            }

            if (_logger.IsDebugEnabled)
                _logger.Debug("WUR::PrintUpdates => ********************* End *******************\n");
        }
    }
}

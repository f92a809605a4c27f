/*
 * Keeps the last patch-approval and group-configuration error texts, and per-kind counts of failed
 * approvals, in a singleton loaded from WSUSServerErrors.xml under ../persistence when first used.
 * Setting an error text saves at once and raises a change flag. The counters change in memory
 * through StartUpdating, which zeroes them, and SetFailedApprovals, and StopUpdating saves them.
 * HasChangedReset lets a reader see each raised flag once.
 */
using System;
using System.Threading;

using dradaria.agent.framework;
using dradaria.agent.framework.Configuration;

namespace WSUSManager
{
    [ConfigurationFile("WSUSServerErrors.xml", "../persistence")]
    public class WSUSServerErrors : ConfigurationFile
    {
        private static readonly WSUSServerErrors instance = new WSUSServerErrors();

        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked; it is not marked as a
        /// configuration item.
        /// </summary>
        private int _HasChanged;

        // these attribute must remain accessible for serialization
        [ConfigurationItem]
        private String patchApprovalError;
        [ConfigurationItem]
        private String groupConfigError;

        [ConfigurationItem]
        private int _ApprovalForInstallFailed = 0;

        [ConfigurationItem]
        private int _ApprovalForUnInstallFailed = 0;

        [ConfigurationItem]
        private int _DeclinedFailed = 0;

        [ConfigurationItem]
        private int _NotApprovedFailed = 0;

        private WSUSServerErrors()
        {
            Load();
        }

        public static WSUSServerErrors Instance { get { return instance; } }

        public String PatchApprovalError
        {
            get { return patchApprovalError; }
            set
            {
                patchApprovalError = value;
                Save();
                // The flag is raised only after Save returns; if Save throws, the flag stays as it
                // was.
                Interlocked.Exchange(ref _HasChanged, 1);
            }
        }

        public String GroupConfigError
        {
            get { return groupConfigError; }
            set
            {
                groupConfigError = value;
                Save();
                Interlocked.Exchange(ref _HasChanged, 1);
            }
        }

        public bool HasChangedReset
        {
            // Atomically swaps 1 for 0 and returns true only if the value was 1, so among
            // concurrent readers just one sees a given change.
            get { return Interlocked.CompareExchange(ref _HasChanged, 0, 1) == 1; }
        }

        public int ApprovalForInstallFailed
        {
            get { return _ApprovalForInstallFailed; }
            set
            {
                _ApprovalForInstallFailed = value;
            }
        }

        public int ApprovalForUnInstallFailed
        {
            get { return _ApprovalForUnInstallFailed; }
            set
            {
                _ApprovalForUnInstallFailed = value;
            }
        }

        public int DeclinedFailed
        {
            get { return _DeclinedFailed; }
            set
            {
                _DeclinedFailed = value;
            }
        }

        public int NotApprovedFailed
        {
            get { return _NotApprovedFailed; }
            set { _NotApprovedFailed = value; }
        }

        public void StartUpdating()
        {
            // Zeroes the counters in memory only; nothing is saved and the flag is untouched until
            // StopUpdating.
            DeclinedFailed = 0;
            ApprovalForInstallFailed = 0;
            ApprovalForUnInstallFailed = 0;
            NotApprovedFailed = 0;
        }

        public void StopUpdating(bool hasChanged)
        {
            // Saves the counters and error texts; the flag is raised only when the caller says
            // something changed.
            Save();
            if (hasChanged)
                Interlocked.Exchange(ref _HasChanged, 1);
        }

        /// <summary>
        /// Names are matched exactly and case-sensitively, and an unknown name is ignored. Example:
        /// ("Install", 3) sets ApprovalForInstallFailed to 3.
        /// </summary>
        public void SetFailedApprovals(string approvalName, int nrFailed)
        {
            switch (approvalName)
            {
                case "Declined":
                    DeclinedFailed = nrFailed;
                    break;
                case "Install":
                    ApprovalForInstallFailed = nrFailed;
                    break;
                case "Uninstall":
                    ApprovalForUnInstallFailed = nrFailed;
                    break;
                case "NotApproved":
                    NotApprovedFailed = nrFailed;
                    break;
            }
        }

    }
}

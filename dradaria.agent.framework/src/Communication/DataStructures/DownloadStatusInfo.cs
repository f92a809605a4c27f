using System;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.Communication.DataStructures
{
    /// <summary>
    /// State of one queued SIS download. The download thread updates DownloadStatus and calls
    /// Notification once when the download ends, whatever the outcome.
    /// </summary>
    [Serializable]
    public class DownloadStatusInfo
    {
        private DownloadStatus downloadStatus = DownloadStatus.Unknown;
        private DateTime timeStarted;

        /// <summary>
        /// Every caller waiting on the same resource adds its own callback here.
        /// </summary>
        [NonSerialized]
        public Notification Notification;

        public DownloadStatus DownloadStatus
        {
            get { return downloadStatus; }
            set { downloadStatus = value; }
        }

        public DateTime TimeStarted
        {
            get { return timeStarted; }
            set { timeStarted = value; }
        }
    }
}

using System;


namespace dradaria.agent.framework.Communication.DataStructures
{
    /// <summary>
	/// This class holds all the download status of a remote indexed resourse (eg: a patch / a software distribution file)
	/// </summary>
	[Serializable]
    public class RepositoryResourceStatus
    {
        /// <summary>
        /// If all the packets have been downloaded for this resource
        /// </summary>
        bool existsCompleted = false;
        /// <summary>
        /// The amount of bytes have been downloaded overall. 
        /// </summary>
        long sizeDownloaded = 0;

        /// <summary>
        /// The version of the patch
        /// </summary>
        string version;
        /// <summary>
        /// The time when the downloading was started
        /// </summary>
        DateTime downloadStartTime;
        /// <summary>
        /// The time when the last packet was received. 
        /// </summary>
        DateTime lastPacketReceivedTime;
        /// <summary>
        /// If all the packets have been downloaded for this resource
        /// </summary>
        
        public bool ExistsCompleted
        {
            // The flag is set independently of SizeDownloaded. No check ties the two together.
            get { return existsCompleted; }
            set { existsCompleted = value; }
        }
        /// <summary>
        /// The amount of bytes have been downloaded overall. 
        /// </summary>
        public long SizeDownloaded
        {
            get { return sizeDownloaded; }
            // A running total of bytes across packets, with no upper bound or reset enforced here.
            set { sizeDownloaded = value; }
        }
        /// <summary>
        /// The version of the patch
        /// </summary>
        public string Version
        {
            get { return version; }
            set { version = value; }
        }
        /// <summary>
        /// The time when the downloading was started
        /// </summary>
        public DateTime DownloadStartTime
        {
            get { return downloadStartTime; }
            // Unset DateTime fields hold DateTime.MinValue, so a check for "never started" has to
            // compare against that value.
            set { downloadStartTime = value; }
        }
        /// <summary>
        /// The time when the last packet was received. 
        /// </summary>
        public DateTime LastPacketReceivedTime
        {
            get { return lastPacketReceivedTime; }
            // Not checked against DownloadStartTime. An ordering between the two times is up to
            // the caller.
            set { lastPacketReceivedTime = value; }
        }
    }
}

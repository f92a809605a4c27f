using System;
using dradaria.agent.framework.Communication.DataStructures;

namespace dradaria.agent.framework.Communication.APC
{
    /// <summary>
    /// Carries the DownloadStatusInfo of the failed download, if there is one. The parameterless
    /// constructor leaves it null.
    /// </summary>
    [Serializable()]
    public class RepositoryResourceDoesNotExistException : Exception
    {
        private DownloadStatusInfo downloadStatusinfo;

        public RepositoryResourceDoesNotExistException()
        {
        }

        public RepositoryResourceDoesNotExistException( DownloadStatusInfo downloadStatusInfo )
        {
            downloadStatusinfo = downloadStatusInfo;
        }

        public DownloadStatusInfo DownloadStatusinfo
        {
            get { return downloadStatusinfo; }
            set { downloadStatusinfo = value; }
        }
    }
}

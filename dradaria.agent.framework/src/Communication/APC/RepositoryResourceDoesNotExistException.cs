/*
 * Exception for a repository resource that does not exist, optionally carrying the
 * DownloadStatusInfo of the failed download. The serialization constructor and GetObjectData read
 * and write that object under one shared key, so it survives serialization along with the base
 * exception state.
 */
using System;
using System.Runtime.Serialization;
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

        protected RepositoryResourceDoesNotExistException( SerializationInfo info, StreamingContext context )
            : base( info, context )
        {
            // The key must match the one written in GetObjectData, or deserialization of this
            // field fails.
            downloadStatusinfo = (DownloadStatusInfo)info.GetValue( "DownloadStatusInfo", typeof( DownloadStatusInfo ) );
        }

        public override void GetObjectData( SerializationInfo info, StreamingContext context )
        {
            // Base state is written first, so message and stack data are kept alongside the
            // status.
            base.GetObjectData( info, context );
            info.AddValue( "DownloadStatusInfo", downloadStatusinfo, typeof( DownloadStatusInfo ) );
        }

        public DownloadStatusInfo DownloadStatusinfo
        {
            get { return downloadStatusinfo; }
            set { downloadStatusinfo = value; }
        }
    }
}

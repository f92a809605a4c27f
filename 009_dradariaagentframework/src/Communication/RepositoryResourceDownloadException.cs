using System;
using System.Xml.Serialization;
using Ionic.Zip;
using dradaria.agent.framework.Configuration;
using dradaria.tunnel_common.windows_util;
using PatchErrorCode;
using dradaria.core.windows_util;
using dradaria.agent.framework.CommMechanism;
using dradaria.agent.framework.CommBackend;
using dradaria.tunnel_common.http_driver;
using dradaria.tunnel_target;
using dradaria.agent.framework.EventLog;
using dradaria.agent.framework.EventMessage;
using dradaria.agent.framework.Tasks;
using dradaria.agent.framework.Probe;
using dradaria.agent.framework.PatchDownloader;
using dradaria.agent.framework.Tasks.BulkPatch;
using dradaria.agent.framework.RepositoryManager;


namespace dradaria.agent.framework.Communication
{
    /// <summary>
    /// Carries the inner exception so the cause of a failed download stays available to whoever
    /// catches it.
    /// </summary>
    public class RepositoryResourceDownloadException : Exception
    {
        public RepositoryResourceDownloadException(string message) : base(message) { }
        public RepositoryResourceDownloadException(string message, Exception innerException) : base(message, innerException) { }
    }
}

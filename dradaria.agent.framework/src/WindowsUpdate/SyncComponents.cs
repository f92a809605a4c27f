using System;
using System.IO;
using System.Xml.Serialization;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// Hands each client its own copy of the update result and keeps the last result on disk, so
    /// SerializedUpdates can answer without a search, also after a restart.
    /// </summary>
    public class SyncComponents
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(UpdateResult));

        private readonly AgentLog _logger = AgentLog.GetLogger(AgentLog.LoggerType.WindowsUpdate);
        private readonly string _file = Utility.GetPatchManagementFolder() + "\\wuaupdates.xml";
        private readonly object _sync = new object();

        /// <summary>
        /// The result becomes a copy, so the cached result can be reset later without emptying what
        /// the client holds. When the other client is already queued, it will be served the same
        /// result and its Sync writes the file; otherwise this one does.
        /// </summary>
        public void Sync(WindowsUpdateClient client, ref UpdateResult result, bool otherClientWaiting)
        {
            result = new UpdateResult
            {
                Url = result.Url,
                Updates = result.Updates == null ? new UpdateInfo[0] : (UpdateInfo[])result.Updates.Clone()
            };

            if (otherClientWaiting)
            {
                if (_logger.IsDebugEnabled)
                {
                    _logger.DebugFormat("SC::Sync => {0}: the other client is waiting and will store the result", client);
                }
                return;
            }

            lock (_sync)
            {
                try
                {
                    Utility.CreateDirectoriesAsNeeded(_file);
                    using (TextWriter writer = File.CreateText(_file))
                    {
                        Serializer.Serialize(writer, result);
                    }
                    if (_logger.IsDebugEnabled)
                    {
                        _logger.DebugFormat("SC::Sync => {0}: stored {1} updates", client, result.Updates.Length);
                    }
                }
                catch (Exception e)
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat("SC::Sync => Couldn't store the update result. {0}", e);
                    }
                }
            }
        }

        /// <summary>
        /// The last stored result; Url and Updates stay null when none was stored or it cannot be
        /// read.
        /// </summary>
        public UpdateResult GetSerializedUpdates()
        {
            lock (_sync)
            {
                if (!File.Exists(_file))
                {
                    return new UpdateResult();
                }

                try
                {
                    using (TextReader reader = new StreamReader(_file))
                    {
                        return (UpdateResult)Serializer.Deserialize(reader);
                    }
                }
                catch (Exception e)
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.ErrorFormat("SC::GetSerializedUpdates => Couldn't read {0}. {1}", _file, e);
                    }
                    return new UpdateResult();
                }
            }
        }
    }
}

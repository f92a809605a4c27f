/*
 * Keeps remote control session records as one XML list on disk. Every public method reads the
 * whole list, changes it and writes it back inside one lock. The constructor is private, so all
 * callers share Instance and that lock, and their read-modify-write steps cannot interleave within
 * this process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

using dradaria.agent.framework;

namespace dradaria.agent.module.RemoteExecutionModule.NTRCloud
{
    /// <summary>
    /// The remote control sessions of the agent, one record per remote execution id, kept in
    /// ..\persistence\NTRSessions.xml beside the bin folder so they outlive an agent restart.
    /// </summary>
    public class NTRPersistence
    {
        public static readonly NTRPersistence Instance = new NTRPersistence();

        private readonly object fileLock = new object();
        private readonly XmlSerializer serializer = new XmlSerializer(typeof(List<NTRProcessStatus>));
        private readonly string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\persistence\\NTRSessions.xml");

        private NTRPersistence()
        {
        }

        /// <summary>
        /// Adds the record, replacing one with the same remote execution id.
        /// </summary>
        public void AddRecord(NTRProcessStatus info, AgentLog logger)
        {
            lock (fileLock)
            {
                List<NTRProcessStatus> records = Read();
                // RemoveAll drops every record with this id, so at most one record per id remains
                // after the add.
                records.RemoveAll(r => r.RemoteExecutionID == info.RemoteExecutionID);
                records.Add(info);
                Write(records);
            }
            logger.InfoFormat("NTRPersistence: session of task {0} recorded, process {1}.", info.RemoteExecutionID, info.ProcessID);
        }

        public void UpdateRecord(NTRProcessStatus info, AgentLog logger)
        {
            // Replaces the whole record, or adds it when the id has none.
            AddRecord(info, logger);
        }

        /// <summary>
        /// Sets one field (by its name in NTRProcessStatus) of the record of the task.
        /// </summary>
        public void Update(string remoteExecutionID, string field, string value, AgentLog logger)
        {
            // The name is checked before the lock, so an unknown name throws without touching the
            // file.
            FieldInfo fieldInfo = typeof(NTRProcessStatus).GetField(field);
            if (fieldInfo == null)
            {
                throw new ArgumentException("NTRProcessStatus has no field " + field, "field");
            }
            lock (fileLock)
            {
                List<NTRProcessStatus> records = Read();
                NTRProcessStatus record = records.Find(r => r.RemoteExecutionID == remoteExecutionID);
                if (record == null)
                {
                    logger.WarnFormat("NTRPersistence: no session of task {0} to update.", remoteExecutionID);
                    return;
                }
                // Converts the text to the field's type: "5" for ExitCode becomes the int 5. A
                // value that is no number for an int field throws before Write, so the file stays
                // unchanged.
                fieldInfo.SetValue(record, Convert.ChangeType(value, fieldInfo.FieldType));
                Write(records);
            }
        }

        /// <summary>
        /// The record of the task; an empty one (ProcessID 0) when none is kept.
        /// </summary>
        public NTRProcessStatus GetRecord(string remoteExecutionID, AgentLog logger)
        {
            lock (fileLock)
            {
                NTRProcessStatus record = Read().Find(r => r.RemoteExecutionID == remoteExecutionID);
                if (record == null)
                {
                    logger.InfoFormat("NTRPersistence: no session of task {0} is recorded.", remoteExecutionID);
                    // This empty record is only returned and is not written to the file.
                    record = new NTRProcessStatus();
                    record.RemoteExecutionID = remoteExecutionID;
                }
                return record;
            }
        }

        private List<NTRProcessStatus> Read()
        {
            // A missing file means no records yet; the first Write creates it.
            if (!File.Exists(fileName))
            {
                return new List<NTRProcessStatus>();
            }
            using (FileStream stream = File.OpenRead(fileName))
            {
                // A file that is not a valid serialized list makes Deserialize throw, and the
                // exception reaches the caller.
                return (List<NTRProcessStatus>)serializer.Deserialize(stream);
            }
        }

        private void Write(List<NTRProcessStatus> records)
        {
            // GetFullPath resolves the "..", so the persistence folder is created when it is
            // absent.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            // File.Create truncates an existing file, so the list written replaces the old
            // contents.
            using (FileStream stream = File.Create(fileName))
            {
                serializer.Serialize(stream, records);
            }
        }
    }
}

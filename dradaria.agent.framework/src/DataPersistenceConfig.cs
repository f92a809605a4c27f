using dradaria.agent.framework.Configuration;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Limits of the result queues and of the disk spool of unsent results. Kept in
    /// ..\config\DataPersistenceConfig.xml.
    /// </summary>
    [ConfigurationFile("DataPersistenceConfig.xml", @"..\config")]
    public class DataPersistenceConfig : ConfigurationFile
    {
        private static readonly DataPersistenceConfig instance = new DataPersistenceConfig();

        private DataPersistenceConfig()
        {
            Load();
        }

        public static DataPersistenceConfig Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Results a queue may hold before they are spooled to disk.
        /// </summary>
        [ConfigurationItem] public int MaxQueueSize { get; set; } = 1000;

        /// <summary>
        /// Results sent to the server in one call.
        /// </summary>
        [ConfigurationItem] public int DataBlockSize { get; set; } = 100;

        /// <summary>
        /// Milliseconds between two attempts to send the spooled results.
        /// </summary>
        [ConfigurationItem] public int PersistencePoll { get; set; } = 300000;
    }
}

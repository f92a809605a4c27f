/*
 * Holds how recovery points are kept, as string settings bound to server keys by
 * ProfileKeyAttribute; Profile.IsValid requires this section to be present.
 */
namespace dradaria.agent.IntegratedBackupMaintenance.Profiles
{
    /// <summary>
    /// How recovery points are kept: how many, compressed and encrypted how.
    /// </summary>
    public class RecoveryPointStorage
    {
        /// <summary>
        /// Kept as raw strings because Profile.CompareSection casts every tagged property value to
        /// string; giving a tagged property another type would make the comparison throw.
        /// </summary>
        string m_recoveryPointsToKeep;
        string m_compressionLevel;
        string m_encryptionAlgorithm;
        string m_encryptionKey;

        [ProfileKey("Profile.RecoveryPointsToKeep")]
        public string RecoveryPointsToKeep
        {
            get { return m_recoveryPointsToKeep; }
            set { m_recoveryPointsToKeep = value; }
        }

        [ProfileKey("Profile.CompressionLevel")]
        public string CompressionLevel
        {
            get { return m_compressionLevel; }
            set { m_compressionLevel = value; }
        }

        [ProfileKey("Profile.EncryptionAlgorithm")]
        public string EncryptionAlgorithm
        {
            get { return m_encryptionAlgorithm; }
            set { m_encryptionAlgorithm = value; }
        }

        [ProfileKey("Profile.EncryptionKey")]
        public string EncryptionKey
        {
            get { return m_encryptionKey; }
            set { m_encryptionKey = value; }
        }
    }
}

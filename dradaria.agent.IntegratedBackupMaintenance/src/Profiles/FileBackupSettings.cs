/*
 * Holds the file copy part of the profile as plain strings, each property tied by its ProfileKey
 * to a key with the Profile. prefix. The enabled flag, the share destination with its account, and
 * the cloud bucket name, region and access keys are all stored exactly as given, with no check or
 * conversion.
 */
namespace dradaria.agent.IntegratedBackupMaintenance.Profiles
{
    /// <summary>
    /// File copy (archive) section of the profile: where copies go, on a share or in a cloud bucket.
    /// </summary>
    public class FileBackupSettings
    {
        /// <summary>
        /// All eight fields start null and change only through the property setters below.
        /// </summary>
        string m_fileCopyEnabled;
        string m_fileCopyDestination;
        string m_fileCopyDestinationUserName;
        string m_fileCopyDestinationPassword;
        string m_destinitionCloudBucketSettingsName;
        string m_destinitionCloudBucketSettingsRegion;
        string m_cloudAccessKeyId;
        string m_cloudSecretAccessKey;

        [ProfileKey("Profile.FileCopyEnabled")]
        public string FileCopyEnabled
        {
            get { return m_fileCopyEnabled; }
            set { m_fileCopyEnabled = value; }
        }

        [ProfileKey("Profile.FileCopyDestination")]
        public string FileCopyDestination
        {
            get { return m_fileCopyDestination; }
            set { m_fileCopyDestination = value; }
        }

        [ProfileKey("Profile.FileCopyDestinationUserName")]
        public string FileCopyDestinationUserName
        {
            get { return m_fileCopyDestinationUserName; }
            set { m_fileCopyDestinationUserName = value; }
        }

        /// <summary>
        /// ParameterParseHelper lists this key as base64 encoded, and IsSecretKey is true for it,
        /// so the value must stay out of logs.
        /// </summary>
        [ProfileKey("Profile.FileCopyDestinationPassword")]
        public string FileCopyDestinationPassword
        {
            get { return m_fileCopyDestinationPassword; }
            set { m_fileCopyDestinationPassword = value; }
        }

        [ProfileKey("Profile.CloudBucketName")]
        public string DestinitionCloudBucketSettingsName
        {
            get { return m_destinitionCloudBucketSettingsName; }
            set { m_destinitionCloudBucketSettingsName = value; }
        }

        [ProfileKey("Profile.CloudBucketRegion")]
        public string DestinitionCloudBucketSettingsRegion
        {
            get { return m_destinitionCloudBucketSettingsRegion; }
            set { m_destinitionCloudBucketSettingsRegion = value; }
        }

        /// <summary>
        /// This ID is neither in the base64 list nor matched by IsSecretKey's patterns, so
        /// ParameterParseHelper treats it as a plain value.
        /// </summary>
        [ProfileKey("Profile.CloudAccessKeyId")]
        public string CloudAccessKeyId
        {
            get { return m_cloudAccessKeyId; }
            set { m_cloudAccessKeyId = value; }
        }

        /// <summary>
        /// This key is in the base64 list and also matches IsSecretKey through its secretAccessKey
        /// text, so its value must never reach a log.
        /// </summary>
        [ProfileKey("Profile.CloudSecretAccessKey")]
        public string CloudSecretAccessKey
        {
            get { return m_cloudSecretAccessKey; }
            set { m_cloudSecretAccessKey = value; }
        }
    }
}

using System;
using System.Collections.Generic;

namespace dradaria.agent.IntegratedBackupMaintenance
{
    /// <summary>
    /// Rules for the values of the server's BackupManager configuration: the secret values
    /// (passwords and keys) arrive base64 encoded.
    /// </summary>
    public class ParameterParseHelper
    {
        private static readonly List<string> base64Keys = new List<string>(new string[]
        {
            "AgentProbeAccountPassword",
            "BackupShareAccountPassword",
            "Profile.AdminPassword",
            "Profile.DestinationPassword",
            "Profile.FileCopyDestinationPassword",
            "Profile.CloudSecretAccessKey",
            "Profile.EncryptionKey"
        });

        /// <summary>
        /// True for the keys whose value arrives base64 encoded.
        /// </summary>
        public bool isKeyInBase64List(string key)
        {
            return base64Keys.Contains(key);
        }

        /// <summary>
        /// True for keys whose values must not be written to a log.
        /// </summary>
        public static bool IsSecretKey(string key)
        {
            return base64Keys.Contains(key)
                || key.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0
                || key.IndexOf("secretAccessKey", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}

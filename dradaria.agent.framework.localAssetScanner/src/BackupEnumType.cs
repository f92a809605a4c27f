using System;
using System.Text;

namespace dradaria.agent.framework.localAssetScanner
{
    /// <summary>
    /// Turns the data-type values of the DS-Client API (enum values such as
    /// EBackupDataType__FileSystem) into the set description shown on the server.
    /// </summary>
    public static class BackupEnumType
    {
        private const string PREFIX_SEPARATOR = "__";

        /// <summary>
        /// The value's name without its type prefix, split into words at capitals that follow a
        /// lower-case letter; e.g. EBackupDataType__FileSystem gives "File System" and
        /// EBackupDataType__MSSQLServer gives "MSSQLServer". A null value gives an empty string.
        /// </summary>
        public static string GetDescription(Object dataType)
        {
            if (dataType == null)
            {
                return String.Empty;
            }

            String name = dataType.ToString();
            int separator = name.LastIndexOf(PREFIX_SEPARATOR, StringComparison.Ordinal);
            if (separator >= 0)
            {
                name = name.Substring(separator + PREFIX_SEPARATOR.Length);
            }

            StringBuilder description = new StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && Char.IsUpper(name[i]) && Char.IsLower(name[i - 1]))
                {
                    description.Append(' ');
                }
                description.Append(name[i] == '_' ? ' ' : name[i]);
            }
            return description.ToString().Trim();
        }
    }
}

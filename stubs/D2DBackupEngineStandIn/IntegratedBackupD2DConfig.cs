// Stand-in for the configuration object of the D2D backup engine's client library
// (ncCoreBackupClientLib): a set of named settings that BackupClient stores as the engine's profile.
using System;
using System.Collections.Generic;

namespace ncCoreBackupClientLib
{
    public class IntegratedBackupD2DConfig
    {
        private readonly SortedDictionary<string, string> settings = new SortedDictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Setting names in ordinal order.
        /// </summary>
        public string[] Names
        {
            get
            {
                string[] names = new string[settings.Count];
                settings.Keys.CopyTo(names, 0);
                return names;
            }
        }

        /// <summary>
        /// A null value removes the setting.
        /// </summary>
        public void SetValue(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A setting needs a name.", "name");
            }
            if (value == null)
            {
                settings.Remove(name);
            }
            else
            {
                settings[name] = value;
            }
        }

        /// <summary>
        /// The value of the setting, or null when it is not set.
        /// </summary>
        public string GetValue(string name)
        {
            string value;
            return settings.TryGetValue(name, out value) ? value : null;
        }
    }
}

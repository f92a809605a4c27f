using System;
using Microsoft.Win32;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Registry helpers. The *64 readers use the 64-bit view of the registry, so a 32-bit agent on
    /// 64-bit Windows sees the same keys as 64-bit programs.
    /// </summary>
    public static class RegistryUtil
    {
        private const string SAFEBOOT_NETWORK_KEY = @"SYSTEM\CurrentControlSet\Control\SafeBoot\Network";

        /// <summary>
        /// Registry hives; the names are spellings of the same hive.
        /// </summary>
        public enum Hive
        {
            HKLM = 0,
            LocalMachine = HKLM,
            LOCAL_MACHINE = HKLM,
            HKEY_LOCAL_MACHINE = HKLM
        }

        private static RegistryHive ToRegistryHive(Hive hive)
        {
            switch (hive)
            {
                case Hive.HKLM:
                    return RegistryHive.LocalMachine;
                default:
                    throw new ArgumentOutOfRangeException("hive", hive, "Unknown registry hive.");
            }
        }

        private static RegistryKey OpenBaseKey64(Hive hive)
        {
            return RegistryKey.OpenBaseKey(ToRegistryHive(hive), RegistryView.Registry64);
        }

        /// <summary>
        /// The value as text, or null when the key or value is missing.
        /// </summary>
        public static string ReadRegKey64(Hive hive, string keyPath, string valueName)
        {
            using (RegistryKey baseKey = OpenBaseKey64(hive))
            using (RegistryKey key = baseKey.OpenSubKey(keyPath))
            {
                if (key == null)
                {
                    return null;
                }
                object value = key.GetValue(valueName);
                return value == null ? null : value.ToString();
            }
        }

        /// <summary>
        /// A numeric (DWORD/QWORD) value as decimal text (other kinds as their text), or null when the key or value is missing.
        /// </summary>
        public static string ReadRegKey64Numeric(Hive hive, string keyPath, string valueName)
        {
            using (RegistryKey baseKey = OpenBaseKey64(hive))
            using (RegistryKey key = baseKey.OpenSubKey(keyPath))
            {
                if (key == null)
                {
                    return null;
                }
                object value = key.GetValue(valueName);
                if (value == null)
                {
                    return null;
                }
                return value.ToString();
            }
        }

        /// <summary>
        /// Looks through the subkeys of keyPath for the first one whose value valueName equals
        /// valueData, and returns its value returnValueName as text; null when there is none.
        /// </summary>
        public static string GetDataBy_KeyValueNameAndValueData64(Hive hive, string keyPath, string valueName, string valueData, string returnValueName)
        {
            using (RegistryKey baseKey = OpenBaseKey64(hive))
            using (RegistryKey key = baseKey.OpenSubKey(keyPath))
            {
                if (key == null)
                {
                    return null;
                }
                foreach (string subKeyName in key.GetSubKeyNames())
                {
                    using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                    {
                        if (subKey == null)
                        {
                            continue;
                        }
                        object data = subKey.GetValue(valueName);
                        if (data != null && string.Equals(data.ToString(), valueData, StringComparison.Ordinal))
                        {
                            object result = subKey.GetValue(returnValueName);
                            return result == null ? null : result.ToString();
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the value (creating the key); an int is written as a DWORD, anything else as a
        /// string. False when the key cannot be created.
        /// </summary>
        public static bool SetRegistryValue(Hive hive, string keyPath, string valueName, object value)
        {
            using (RegistryKey baseKey = OpenBaseKey64(hive))
            using (RegistryKey key = baseKey.CreateSubKey(keyPath))
            {
                if (key == null)
                {
                    return false;
                }
                if (value is int)
                {
                    key.SetValue(valueName, value, RegistryValueKind.DWord);
                }
                else
                {
                    key.SetValue(valueName, value.ToString(), RegistryValueKind.String);
                }
                return true;
            }
        }

        /// <summary>
        /// Lets the service start in safe mode with networking.
        /// </summary>
        public static void AddServiceToSafeBootWithNetwork(string serviceName)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SAFEBOOT_NETWORK_KEY + "\\" + serviceName))
            {
                key.SetValue(string.Empty, "Service", RegistryValueKind.String);
            }
        }

        public static void RemoveServiceFromSafeBootWithNetwork(string serviceName)
        {
            Registry.LocalMachine.DeleteSubKeyTree(SAFEBOOT_NETWORK_KEY + "\\" + serviceName, false);
        }

        /// <summary>
        /// Returns the hive named at the start of path (HKEY_LOCAL_MACHINE\..., HKLM\...) and
        /// leaves in path the part below it.
        /// </summary>
        public static RegistryKey GetRootKey(ref string path)
        {
            int separator = path.IndexOf('\\');
            string hiveName = separator < 0 ? path : path.Substring(0, separator);
            string rest = separator < 0 ? string.Empty : path.Substring(separator + 1);

            RegistryKey root;
            switch (hiveName.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    root = Registry.LocalMachine;
                    break;
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    root = Registry.CurrentUser;
                    break;
                case "HKEY_CLASSES_ROOT":
                case "HKCR":
                    root = Registry.ClassesRoot;
                    break;
                case "HKEY_USERS":
                case "HKU":
                    root = Registry.Users;
                    break;
                case "HKEY_CURRENT_CONFIG":
                case "HKCC":
                    root = Registry.CurrentConfig;
                    break;
                default:
                    throw new ArgumentException("The path does not start with a registry hive: " + path, "path");
            }
            path = rest;
            return root;
        }
    }
}

/*
 * Static helpers that read, write, create and delete Windows registry keys and values in an
 * explicitly chosen 32-bit or 64-bit registry view. Each public method resolves its hive with
 * GetHive and opens it with RegistryKey.OpenBaseKey in the requested view. It then opens or
 * creates the subkey and acts on it, and text written by callers goes through SetValue, which maps
 * a type name to a RegistryValueKind. No state is kept between calls. Only the Set and Create
 * methods strip a leading backslash via FormatKey, and some methods turn exceptions into false
 * while others let them escape.
 */
using System;
using System.Security;
using System.Management.Automation;
using Microsoft.Win32;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public class AMRegistry
    {
        /// <summary>
        /// Compares case-insensitively, so "hkcu" or "HKCU" selects CurrentUser. Any other text,
        /// including "HKLM", a typo or null, falls through to LocalMachine.
        /// </summary>
        private static RegistryHive GetHive(string hive)
        {
            if (String.Compare(hive, "HKCU", true) == 0)
            {
                return RegistryHive.CurrentUser;
            }
            return RegistryHive.LocalMachine;
        }

        /// <summary>
        /// Copies the string's UTF-16 code units byte for byte, two bytes per char in memory order,
        /// with no terminator. On a little-endian machine "AB" becomes 41 00 42 00.
        /// </summary>
        private static byte[] GetBytes(string str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// Writes nothing unless all three strings are non-null and non-empty, and nothing when
        /// ValueType matches none of the names below. Parse failures such as FormatException or
        /// OverflowException, and a null key, surface here as exceptions for the caller to handle.
        /// </summary>
        public static void SetValue(RegistryKey key, string ValueName, string Value, string ValueType)
        {
            if (ValueName != null && ValueName != "" &&
                Value != null && Value != "" &&
                ValueType != null && ValueType != "")
            {
                // The type names are compared ordinally and case-sensitively, so "dword" or
                // "string" match no branch and the value is silently skipped.
                if (String.Equals(ValueType, "String"))
                {
                    key.SetValue(ValueName, Value, RegistryValueKind.String);
                }
                else if (String.Equals(ValueType, "ExpandString"))
                {
                    key.SetValue(ValueName, Value, RegistryValueKind.ExpandString);
                }
                else if (String.Equals(ValueType, "DWord"))
                {
                    // Parses as unsigned so the full DWORD range is accepted, then reinterprets
                    // the bits as int because that is what the registry API stores. For example
                    // "4294967295" becomes -1 and is stored as 0xFFFFFFFF, while "-1" throws
                    // OverflowException.
                    key.SetValue(ValueName, unchecked((int)Convert.ToUInt32(Value)), RegistryValueKind.DWord);
                }
                else if (String.Equals(ValueType, "Binary"))
                {
                    key.SetValue(ValueName, GetBytes(Value), RegistryValueKind.Binary);
                }
                else if (String.Equals(ValueType, "MultiString"))
                {
                    // Splits on every comma with no trimming, so "a, b,c" stores "a", " b" and
                    // "c", and a trailing comma adds an empty entry.
                    String[] values = Value.Split(',');
                    key.SetValue(ValueName, values, RegistryValueKind.MultiString);
                }
                else if (String.Equals(ValueType, "QWord"))
                {
                    // Parsed as a signed 64-bit number, so values above 9223372036854775807 throw
                    // OverflowException.
                    key.SetValue(ValueName, Convert.ToInt64(Value), RegistryValueKind.QWord);
                }
                else if (String.Equals(ValueType, "Unknown"))
                {
                    key.SetValue(ValueName, Value, RegistryValueKind.Unknown);
                }
            }
        }

        /// <summary>
        /// Removes exactly one leading backslash: "\Software\X" becomes "Software\X", and
        /// "\\Software" keeps one backslash. Null and empty strings are returned unchanged.
        /// </summary>
        private static string FormatKey(string Key)
        {
            if (Key != null && Key != "" && Key.StartsWith("\\"))
                return Key.Substring(1);
            return Key;
        }

        /// <summary>
        /// Writes into an existing key only. True means no exception was raised, not that a value
        /// was written: empty arguments or an unknown type name still return true.
        /// </summary>
        public static bool Set32BitRegValue(string Hive, string Key, string ValueName, string Value, string ValueType)
        {
            try
            {
                RegistryKey temp = RegistryKey.OpenBaseKey(GetHive(Hive), RegistryView.Registry32);
                // OpenSubKey returns null for a missing key. SetValue then throws on the null key,
                // provided its arguments are non-empty, and the catch turns that into false.
                RegistryKey key = temp.OpenSubKey(FormatKey(Key), true);
                SetValue(key, ValueName, Value, ValueType);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Same as Set32BitRegValue, but against the 64-bit view of the hive.
        /// </summary>
        public static bool Set64BitRegValue(string Hive, string Key, string ValueName, string Value, string ValueType)
        {
            try
            {
                RegistryKey temp = RegistryKey.OpenBaseKey(GetHive(Hive), RegistryView.Registry64);
                RegistryKey key = temp.OpenSubKey(FormatKey(Key),true);
                SetValue(key, ValueName, Value, ValueType);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// CreateSubKey opens the key if it exists or creates it with any missing parents, and
        /// returns it writable. Unlike the Set methods, failures propagate to the caller.
        /// </summary>
        public static void Create32BitRegKey(string Hive, string Key, string ValueName, string Value, string ValueType)
        {
            RegistryKey temp = RegistryKey.OpenBaseKey(GetHive(Hive), RegistryView.Registry32);
            RegistryKey key = temp.CreateSubKey(FormatKey(Key), RegistryKeyPermissionCheck.ReadWriteSubTree);
            SetValue(key, ValueName, Value, ValueType);
        }

        public static void Create64BitRegKey(string Hive, string Key, string ValueName, string Value, string ValueType)
        {
            RegistryKey temp = RegistryKey.OpenBaseKey(GetHive(Hive), RegistryView.Registry64);
            RegistryKey key = temp.CreateSubKey(FormatKey(Key), RegistryKeyPermissionCheck.ReadWriteSubTree);
            SetValue(key, ValueName, Value, ValueType);
        }

        /// <summary>
        /// Uses SubKey exactly as given, without FormatKey. A missing key makes OpenSubKey return
        /// null, which yields false.
        /// </summary>
        public static bool Key64BitExists(string Hive, string SubKey)
        {
            RegistryKey temp = RegistryKey.OpenBaseKey(GetHive(Hive), RegistryView.Registry64);
            return !(null == temp.OpenSubKey(SubKey));
        }

        public static bool Key32BitExists(string Hive, string SubKey)
        {
            RegistryKey temp = RegistryKey.OpenBaseKey(GetHive(Hive), RegistryView.Registry32);
            return !(null == temp.OpenSubKey(SubKey));
        }

        /// <summary>
        /// A missing subkey throws NullReferenceException from GetValue on null. A missing value
        /// returns null, and a value of another kind throws InvalidCastException.
        /// </summary>
        public static string[] Read64BitMultiStringValue(string Hive, string SubKey, string Value)
        {
            RegistryKey temp = RegistryKey.OpenBaseKey(GetHive(Hive), RegistryView.Registry64);
            RegistryKey newKey = temp.OpenSubKey(SubKey);
            return (string[])newKey.GetValue(Value);
        }
        public static string[] Read32BitMultiStringValue(string Hive, string SubKey, string Value)
        {
            RegistryKey temp = RegistryKey.OpenBaseKey(GetHive(Hive), RegistryView.Registry32);
            RegistryKey newKey = temp.OpenSubKey(SubKey);
            return (string[])newKey.GetValue(Value);
        }

        /// <summary>
        /// GetValue's default options expand environment variables, so an ExpandString value comes
        /// back expanded. A DWord or other non-string kind throws InvalidCastException.
        /// </summary>
        public static string Read64BitStringValue(string Hive, string SubKey, string Value)
        {
            RegistryKey temp = RegistryKey.OpenBaseKey(GetHive(Hive), RegistryView.Registry64);
            RegistryKey newKey = temp.OpenSubKey(SubKey);
            return (string)newKey.GetValue(Value);
        }

        public static string Read32BitStringValue(string Hive, string SubKey, string Value)
        {
            RegistryKey temp = RegistryKey.OpenBaseKey(GetHive(Hive), RegistryView.Registry32);
            RegistryKey newKey = temp.OpenSubKey(SubKey);
            return (string)newKey.GetValue(Value);
        }

        /// <summary>
        /// Shortcut for SetValue with type "String". There is no try/catch here, so a missing key
        /// or failed write throws to the caller, and an empty Value writes nothing.
        /// </summary>
        public static void Set32BitStringValue(string Hive, string Key, string ValueName, string Value)
        {
            RegistryKey temp = RegistryKey.OpenBaseKey(GetHive(Hive), RegistryView.Registry32);
            RegistryKey key = temp.OpenSubKey(FormatKey(Key), true);
            SetValue(key, ValueName, Value, "String");
        }

        public static void Set64BitStringValue(string Hive, string Key, string ValueName, string Value)
        {
            RegistryKey temp = RegistryKey.OpenBaseKey(GetHive(Hive), RegistryView.Registry64);
            RegistryKey key = temp.OpenSubKey(FormatKey(Key), true);
            SetValue(key, ValueName, Value, "String");
        }

        #region AM PowerShell Functions Parity

        /// <summary>
        /// False both when the subkey is missing and when the named value is absent, since GetValue
        /// returns null for a missing name.
        /// </summary>
        public static bool RegistryValueExists(string strHive, string strSubKey, string strValue, bool b64bit)
        {
            RegistryKey rkHive = null;
            if (b64bit)
            {
                rkHive = RegistryKey.OpenBaseKey(GetHive(strHive), RegistryView.Registry64);
            }
            else
            {
                rkHive = RegistryKey.OpenBaseKey(GetHive(strHive), RegistryView.Registry32);
            }
            RegistryKey rkSubKey = rkHive.OpenSubKey(strSubKey);
            return (null != rkSubKey ? (null != rkSubKey.GetValue(strValue)) : false);
        }


        /// <summary>
        /// DeleteSubKey with throwOnMissingSubKey true throws for a missing key. It also throws
        /// InvalidOperationException for a key that still has child subkeys. Both cases become
        /// false, so only empty, existing keys are removed.
        /// </summary>
        public static bool DeleteRegistryKey(string strHive, string strSubKey, bool b64bit)
        {
            RegistryKey rkHive = null;
            if (b64bit)
            {
                rkHive = RegistryKey.OpenBaseKey(GetHive(strHive), RegistryView.Registry64);
            }
            else
            {
                rkHive = RegistryKey.OpenBaseKey(GetHive(strHive), RegistryView.Registry32);
            }

            if (rkHive != null)
            {
                try
                {
                    rkHive.DeleteSubKey(strSubKey, true);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Returns the raw object whose type follows the value kind: string for String and
        /// ExpandString (expanded), int for DWord, long for QWord, byte[] for Binary and string[]
        /// for MultiString. Null means the subkey or the value is missing.
        /// </summary>
        public static object GetRegistryValue(string strHive, string strSubKey, string strValue, bool b64bit)
        {
            RegistryKey rkHive = null;
            if (b64bit)
            {
                rkHive = RegistryKey.OpenBaseKey(GetHive(strHive), RegistryView.Registry64);
            }
            else
            {
                rkHive = RegistryKey.OpenBaseKey(GetHive(strHive), RegistryView.Registry32);
            }

            RegistryKey rkSubKey = rkHive.OpenSubKey(strSubKey);
            if (rkSubKey != null)
            {
                return rkSubKey.GetValue(strValue);
            }
            else { return null; }
        }


        /// <summary>
        /// Opens the key writable because DeleteValue needs write access. A missing value makes
        /// DeleteValue throw ArgumentException, which is reported as false.
        /// </summary>
        public static bool DeleteRegistryValue(string strHive, string strSubKey, string strValue, bool b64bit)
        {
            RegistryKey rkHive = null;
            if (b64bit)
            {
                rkHive = RegistryKey.OpenBaseKey(GetHive(strHive), RegistryView.Registry64);
            }
            else
            {
                rkHive = RegistryKey.OpenBaseKey(GetHive(strHive), RegistryView.Registry32);
            }

            RegistryKey rkSubKey = rkHive.OpenSubKey(strSubKey, true);
            if (rkSubKey != null)
            {
                try
                {
                    rkSubKey.DeleteValue(strValue, true);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Opens the key writable and delegates to ClearRegistryProperty. False covers a missing
        /// key as well as any failure inside it.
        /// </summary>
        public static bool ClearRegistryValue(string strHive, string strSubKey, string strValue, bool b64bit)
        {
            RegistryKey rkHive = null;
            if (b64bit)
            {
                rkHive = RegistryKey.OpenBaseKey(GetHive(strHive), RegistryView.Registry64);
            }
            else
            {
                rkHive = RegistryKey.OpenBaseKey(GetHive(strHive), RegistryView.Registry32);
            }

            RegistryKey rkSubKey = rkHive.OpenSubKey(strSubKey, true);
            if (rkSubKey != null)
            {
                try
                {
                    return ClearRegistryProperty(rkSubKey, strValue);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Returns an empty dictionary rather than null when the subkey is missing. The key's
        /// default value has an empty name and is skipped, so only named values appear.
        /// </summary>
        public static Dictionary<string, object> GetRegistryValues(string strHive, string strSubKey, bool b64bit)
        {
            RegistryKey rkHive = null;
            Dictionary<string, object> dicKeyValues = new Dictionary<string,object>();
            if (b64bit)
            {
                rkHive = RegistryKey.OpenBaseKey(GetHive(strHive), RegistryView.Registry64);
            }
            else
            {
                rkHive = RegistryKey.OpenBaseKey(GetHive(strHive), RegistryView.Registry32);
            }

            RegistryKey rkSubKey = rkHive.OpenSubKey(strSubKey);
            if (rkSubKey != null)
            {
                string[] strValues = rkSubKey.GetValueNames();
                foreach (string strValue in strValues)
                {
                    if (!string.IsNullOrEmpty(strValue))
                    {
                        dicKeyValues.Add(strValue, rkSubKey.GetValue(strValue));
                    }
                }
            }
            return dicKeyValues;
        }


        /// <summary>
        /// Resets a value to the empty or zero form of its kind instead of deleting it.
        /// GetValueKind throws for a missing value name, which the catch reports as false.
        /// </summary>
        public static bool ClearRegistryProperty(RegistryKey rkSubKey, string strValueName)
        {
            try
            {
                object objValue = (object) rkSubKey.GetValue(strValueName);
                RegistryValueKind regValKind = (RegistryValueKind)rkSubKey.GetValueKind(strValueName);
                switch (regValKind)
	            {
		            case RegistryValueKind.String:
                        // Remove string value
                        rkSubKey.SetValue(strValueName, "");
                        return true;
                    case RegistryValueKind.ExpandString:
                        // Remove string value
                        rkSubKey.SetValue(strValueName, "");
                        return true;
                    case RegistryValueKind.Binary:
                        // Replaces a binary value with an empty byte array.
                        byte[] binValue = (byte[]) objValue;
                        rkSubKey.SetValue(strValueName, new byte[0], RegistryValueKind.Binary);
                        return true;
                    // A plain int literal makes SetValue infer DWord, so the value becomes 0 of
                    // the same kind.
                    case RegistryValueKind.DWord:
                        // Remove DWORD value
                        rkSubKey.SetValue(strValueName, 0);
                        return true;
                    case RegistryValueKind.QWord:
                        // Remove QDWORD value
                        rkSubKey.SetValue(strValueName, 0L, RegistryValueKind.QWord);
                        return true;
                    case RegistryValueKind.MultiString:
                        // Remove Multi-String Value
                        rkSubKey.SetValue(strValueName, new string[0], RegistryValueKind.MultiString);
                        return true;
                    // Kinds without a case, such as Unknown or None, are left untouched and
                    // reported as false.
                    default:
                        return false;
	            }
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion
        
        #region Policy Editor Functions

        /// <summary>
        /// Reads from HKEY_LOCAL_MACHINE in the process's default view, read-only, and renders the
        /// value as text. Numbers become decimal strings: a DWord of 0xFFFFFFFF is read as int -1
        /// and returned as "-1". Binary and MultiString get fixed placeholder text.
        /// </summary>
        public static string ReadRegistryString(string strSubKey, string strValueName)
        {
            try
            {
                RegistryKey subkey = Registry.LocalMachine.OpenSubKey(strSubKey, false);
                object objvalue = subkey.GetValue(strValueName);
                RegistryValueKind ValueKind = subkey.GetValueKind(strValueName);
                switch (ValueKind)
                {
                    case RegistryValueKind.String:
                    case RegistryValueKind.ExpandString:
                        return objvalue as string;
                    case RegistryValueKind.Binary:
                        return "Binary Not Implemented";
                    case RegistryValueKind.DWord:
                        return Convert.ToString((Int32)objvalue);
                    case RegistryValueKind.QWord:
                        return Convert.ToString((Int64)objvalue);
                    case RegistryValueKind.MultiString:
                        return "MultiString Not Implemented";
                    default:
                        return "Value = (Unknown)";
                }
            }
            
            catch (Exception ex)
            {
                // Errors are rethrown, so a missing subkey (null reference) or a missing value
                // name (from GetValueKind) reaches the caller as an exception, not as null.
                throw ex;
            }
        }
        
        #endregion
        
    }
}

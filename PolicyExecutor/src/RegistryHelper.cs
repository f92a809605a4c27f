/*
 * Reads values under HKEY_LOCAL_MACHINE as text and uses them to check whether the registered
 * PowerShell engine version is at least 2.0. ReadHKLMString opens the subkey and calls
 * ReadRegistryString, which turns the value into a string according to its registry kind. Both
 * rethrow any exception, and VerifyPowershell2Installed turns every failure into false.
 */
using System;
using Microsoft.Win32;
using System.Globalization;

namespace PolicyExecutor
{
    public class RegistryHelper
    {
        private const String MODULE = "RegistryHelper";
        private const String PWKEY = @"Software\Microsoft\PowerShell\1\PowershellEngine";
        private const String PWVERVAL = "PowershellVersion";
        private const Double PWVER = 2.0;

        public static String ReadHKLMString(String strSubKey, String strValueName)
        {
            try
            {
                // OpenSubKey returns null for a missing key, so ReadRegistryString then fails with
                // an exception instead of returning a value.
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(strSubKey);
                return ReadRegistryString(rk, strValueName);
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        public static String ReadRegistryString(RegistryKey rk, String strValueName)
        {
            try
            {
                Object rkValue = rk.GetValue(strValueName);
                // GetValueKind throws when the value name does not exist, so a missing value shows
                // up as an exception rather than a null string.
                RegistryValueKind rkType = rk.GetValueKind(strValueName);
                switch (rkType)
                {
                    case RegistryValueKind.String:
                    case RegistryValueKind.ExpandString:
                        return rkValue as String;
                    case RegistryValueKind.Binary:
                        return "Binary Not Implemented";
                    case RegistryValueKind.DWord:
                        return Convert.ToString((int)rkValue);
                    case RegistryValueKind.QWord:
                        return Convert.ToString((long)rkValue);
                    case RegistryValueKind.MultiString:
                        return "MultiString Not Implemented";
                    default:
                        return "Value = (Unknown)";
                }
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        public static Boolean VerifyPowershell2Installed()
        {
            try
            {
                String rv = RegistryHelper.ReadHKLMString(RegistryHelper.PWKEY, RegistryHelper.PWVERVAL);
                if (!String.IsNullOrEmpty(rv))
                {
                    // Parsed with the invariant culture, so "2.0" always reads as 2.0. "2.0" or
                    // "3.0" gives true and "1.0" gives false, while text like "abc" throws and
                    // ends in the catch below.
                    return (RegistryHelper.PWVER <= Double.Parse(rv, CultureInfo.InvariantCulture));
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}

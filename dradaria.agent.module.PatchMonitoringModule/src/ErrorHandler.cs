/*
 * Maps Windows Update failures to readable text. It pulls the code that follows "HRESULT: " out of
 * an exception message, then looks that code up in two resource tables loaded from the module
 * assembly. ExtractCOMException does the pulling, ErrorLookup does the lookup, and both return an
 * empty string when something throws.
 */
using System;
using System.Resources;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;

namespace dradaria.agent.module.PatchMonitoringModule
{
	public class ErrorHandler
	{
        /// <summary>
        /// Group 1 takes everything after "HRESULT:" and one whitespace character, up to the end of
        /// the input, so any trailing text becomes part of the key.
        /// </summary>
        private static readonly string PATTERN = @"HRESULT[:]\s(.*)$";
        private static readonly string MODULE_DLL = "PatchMonitoringModule.dll";
        private static readonly string UPDATE_CODE_RESOURCE_NAMESPACE = "dradaria.agent.module.PatchMonitoringModule.WindowsUpdateCodes";
        private static readonly string UPDATE_DESC_RESOURCE_NAMESPACE = "dradaria.agent.module.PatchMonitoringModule.WindowsUpdateDescriptions";
        /// <summary>
        /// Both resource managers load the module DLL from this folder when the class is first
        /// used, so the file must be there before the first call.
        /// </summary>
        private static readonly string PATH_TO_DLL = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\modules");

        private static ResourceManager rmCodes   = new ResourceManager(UPDATE_CODE_RESOURCE_NAMESPACE, Assembly.LoadFrom(Path.Combine(PATH_TO_DLL, MODULE_DLL)));
        private static ResourceManager rmDescs   = new ResourceManager(UPDATE_DESC_RESOURCE_NAMESPACE, Assembly.LoadFrom(Path.Combine(PATH_TO_DLL, MODULE_DLL)));

        public static string ErrorLookup(Exception e)
        {
            return ErrorLookup(e.Message);
        }
        
        /// <summary>
        /// Tries the descriptions table first and the codes table second. If neither has the code,
        /// the result is whatever GetString returns for a missing name.
        /// </summary>
        public static string ErrorLookup(string s)
        {
            string result = string.Empty;
            try
            {
                string hResult = ExtractCOMException(s);
                // Trim strips whitespace around the extracted code, so the key matches the
                // resource name.
                result = rmDescs.GetString(hResult.Trim());

                if (string.IsNullOrEmpty(result))
                {
                    result = rmCodes.GetString(hResult.Trim());
                }
            }
            catch
            {
                result = string.Empty;
            }
            return result;
        }

        /// <summary>
        /// With no match, Groups[1] of the failed Match is empty, so the method returns an empty
        /// string. A null input makes Regex.Match throw, and the catch then returns an empty
        /// string.
        /// </summary>
        public static string ExtractCOMException(string s)
        {
            string result = string.Empty;
            try
            {
                Match m = Regex.Match(s, PATTERN);
                result = m.Groups[1].ToString();
            }
            catch
            {
                result = string.Empty;
            }
            return result;
        }
	}
}

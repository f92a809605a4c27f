/*
 * Keeps two static stores shared across the whole process: a list of script elements and a
 * dictionary of linked arguments keyed by name. Initialize clears both before a policy is
 * processed. Scripts are gathered with addScript, and Write then hands the whole list to a
 * ScriptEditor configured with directory, log and policy settings and returns the text it
 * produced. Because the state is static, separate policies must not build at the same time without
 * calling Initialize between them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Management;

namespace PolicyExecutor
{
    public class ScriptWriter
    {
        //==============================================================
        // Variables
        //==============================================================
        private static List<ScriptElement> lScripts = new List<ScriptElement>();
        /// <summary>
        /// Linked arguments by name. For a given name, only the first argument added is kept.
        /// </summary>
        private static Dictionary<string, LinkedArgument> dicLinkedParameters = new Dictionary<string, LinkedArgument>();

        //==============================================================
        // Public Functions
        //==============================================================

        public static void Initialize()
        { 
            // Empties both stores, so data from an earlier policy does not reach the next script.
            Clear();
            ClearLinkedParms();
        }

        /// <summary>
        /// Adds the script to the script pile after the policy is read in. This is used to detect if there are any writing
        /// errors. If there are no errors you can create the script via .WriteScript()
        /// </summary>
        public static void addScript(string strName, ScriptElement objScript)
        {
            try
            {
                // Elements are kept in the order added, and strName is not stored alongside them.
                lScripts.Add(objScript);
            }
            catch (Exception ex)
            {
                // The exception is caught and not rethrown, so a failed add returns normally.
                string strError = ex.Message;
            }
        }

        public static string Write(string strScriptDir, string strFilename, string strLogDir, string strLogLevel, string strPolicyName)
        {
            // The editor receives the current list of collected scripts, and Write runs it after
            // all settings are assigned.
            ScriptEditor objEditor = new ScriptEditor(lScripts);
            objEditor.ScriptDir = strScriptDir;
            objEditor.FileName = strPolicyName;
            objEditor.LogDirectory = strLogDir;
            objEditor.LogLevel = strLogLevel;
            objEditor.PolicyName = strPolicyName;
            objEditor.Write();

            // Returns the editor's Script text after Write, and the collected list is not cleared
            // here.
            return objEditor.Script;
        }

        public static void Clear()
        {
            lScripts.Clear();
        }

        public static void AddLinkedParameter(string strName, LinkedArgument la)
        {
            // A name that is already present is ignored, so the first LinkedArgument added for it
            // stays.
            if (!dicLinkedParameters.ContainsKey(strName))
            {
                dicLinkedParameters.Add(strName, la);
            }
        }

        public static LinkedArgument GetLinkedParameterValue(string strName)
        {
            if (dicLinkedParameters.ContainsKey(strName))
            {
                return dicLinkedParameters[strName];
            }
            else
            {
                // Returns null for an unknown name. Callers can use HasLinkedParameterValue to
                // tell a missing name from a stored null.
                return null;
            }
        }

        public static bool HasLinkedParameterValue(string strName)
        {
            return dicLinkedParameters.ContainsKey(strName);
        }

        public static void ClearLinkedParms()
        {
            dicLinkedParameters.Clear();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using PolicyExecutionEngine;
using PolicyExecutor.ExecutionEngineEnums;

namespace PolicyExecutor
{
    /// <summary>
    /// Bridge between the activities and the host that runs a policy. An activity builds its
    /// ScriptObject (CurrentObj) and calls one of the Run methods: the script runs in a PowerShell
    /// runspace with the linked objects as variables, the output arguments are read back from the
    /// step's $_&lt;id&gt;_&lt;name&gt; variables into the workflow, and the step is handed to the
    /// host's ResultsHandler for the report.
    /// </summary>
    public static class InteractiveProxy
    {
        private static Parameters m_StartObjParameters = new Parameters();

        /// <summary>
        /// Parameters of the running policy (and of policies it runs); PolicyGUID selects the
        /// current one.
        /// </summary>
        public static Parameters StartObjParameters
        {
            get { return m_StartObjParameters; }
            set { m_StartObjParameters = value ?? new Parameters(); }
        }

        /// <summary>
        /// The step about to run; set by the activity right before a Run call.
        /// </summary>
        public static ScriptObject CurrentObj { get; set; }

        /// <summary>
        /// Receives each executed step, the pipeline output and the console lines of the running
        /// policy; set by the host for the length of one run.
        /// </summary>
        public static IResultsHandler ResultsHandler { get; set; }

        /// <summary>
        /// Adds the parameters a policy declares (the Data of the first element under the root of
        /// its amp file) under the policy's ID, and makes that ID the current PolicyGUID.
        /// </summary>
        public static void AddStartParameters(string strAmpXml)
        {
            StartObjParameters.SetStartObjectParms(strAmpXml);
        }

        /// <summary>
        /// "[name]" gives the value of the current policy's parameter of that name; anything else,
        /// or an unknown name, comes back unchanged.
        /// </summary>
        public static string ResolveParameterValue(string strValue)
        {
            if (string.IsNullOrEmpty(strValue))
            {
                return strValue;
            }
            string strTrimmed = strValue.Trim();
            if (strTrimmed.StartsWith("[") && strTrimmed.EndsWith("]"))
            {
                string strName = strTrimmed.Substring(1, strTrimmed.Length - 2).Trim();
                if (StartObjParameters.ContainsParameter(strName))
                {
                    return StartObjParameters.Value(strName);
                }
            }
            return strValue;
        }

        /// <summary>
        /// A console line of the run; it goes into the run's report. Without a host it goes to the
        /// trace listeners.
        /// </summary>
        public static void DisplayMessage(string strColor, string strMessage)
        {
            IResultsHandler handler = ResultsHandler;
            if (handler != null)
            {
                handler.ResultString = handler.ResultString + strMessage + Environment.NewLine;
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(strMessage, strColor);
            }
        }

        /// <summary>
        /// Runs CurrentObj and keeps its pipeline output for the report.
        /// </summary>
        public static void Run(Dictionary<string, object> dicRunParameters)
        {
            runScript(dicRunParameters, true);
        }

        /// <summary>
        /// Runs CurrentObj for its output arguments only; its pipeline output is dropped (the work
        /// was already done by a process started in the user's session).
        /// </summary>
        public static void RunNoPipe(Dictionary<string, object> dicRunParameters)
        {
            runScript(dicRunParameters, false);
        }

        /// <summary>
        /// Runs CurrentObj in a runspace of the given configuration; rtNone is the default one.
        /// </summary>
        public static void RunWithConfiguration(Dictionary<string, object> dicRunParameters, RunspaceType rsType)
        {
            if (rsType != RunspaceType.rtNone)
            {
                throw new ArgumentException("Unsupported runspace configuration: " + rsType, "rsType");
            }
            runScript(dicRunParameters, true);
        }

        /// <summary>
        /// With bRunAsCurrentUser while the agent runs as SYSTEM, the script is saved to a file and
        /// started by powershell.exe in the logged-on user's session, and Result tells whether it
        /// started. Otherwise it runs here like Run.
        /// </summary>
        public static void RunAsLoggedOnUser(Dictionary<string, object> dicRunParameters, bool bRunAsCurrentUser)
        {
            if (!bRunAsCurrentUser || !ApplicationLoader.IsRunningAsSystem())
            {
                runScript(dicRunParameters, true);
                return;
            }

            ScriptObject obj = CurrentObj;
            string strScriptFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".ps1");
            File.WriteAllText(strScriptFile, obj.Script);

            ApplicationLoader.PROCESS_INFORMATION procInfo;
            bool bStarted = ApplicationLoader.StartProcessAsLoggedOnUser_FromRunProgram("powershell.exe",
                string.Format("-executionPolicy ByPass -NoLogo -NonInteractive -NoProfile -WindowStyle Hidden -File \"{0}\"", strScriptFile),
                null, out procInfo);
            foreach (ScriptArgument arg in obj.Arguments)
            {
                if (string.Compare("Result", arg.Name) == 0)
                {
                    arg.SetResult(bStarted ? 0d : 1d);
                }
            }
            reportStep(obj, null);
        }

        private static void runScript(Dictionary<string, object> dicRunParameters, bool bKeepOutput)
        {
            ScriptObject obj = CurrentObj;
            if (obj == null)
            {
                throw new InvalidOperationException("No script object to run.");
            }
            string strPrefix = "_" + obj.UniqueString + "_";

            Collection<PSObject> output;
            using (Runspace runspace = RunspaceFactory.CreateRunspace())
            {
                runspace.Open();
                if (dicRunParameters != null)
                {
                    foreach (KeyValuePair<string, object> linked in dicRunParameters)
                    {
                        runspace.SessionStateProxy.SetVariable(strPrefix + linked.Key, linked.Value);
                    }
                }

                using (Pipeline pipeline = runspace.CreatePipeline(obj.Script))
                {
                    output = pipeline.Invoke();
                    if (pipeline.Error.Count > 0)
                    {
                        foreach (object error in pipeline.Error.ReadToEnd())
                        {
                            DisplayMessage("RED", obj.DisplayName + ": " + error);
                        }
                    }
                }

                foreach (ScriptArgument arg in obj.Arguments)
                {
                    if (string.Compare("Out", arg.Direction, true) == 0)
                    {
                        object value = runspace.SessionStateProxy.GetVariable(strPrefix + arg.Name);
                        if (value != null)
                        {
                            arg.SetResult(value);
                        }
                    }
                }
                runspace.Close();
            }
            reportStep(obj, bKeepOutput ? output : null);
        }

        private static void reportStep(ScriptObject obj, Collection<PSObject> output)
        {
            IResultsHandler handler = ResultsHandler;
            if (handler == null)
            {
                return;
            }
            if (output != null && handler.Results != null)
            {
                handler.Results.Add(output);
            }
            handler.OutputObjectResults(obj);
        }
    }
}

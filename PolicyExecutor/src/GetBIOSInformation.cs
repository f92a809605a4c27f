/*
 * A workflow activity with no inputs that declares twelve string outputs. At run time it binds
 * each output, followed by the integer Result, to the activity context as a script argument named
 * after the property, then passes the whole list to ExecuteDebug. No linked objects or run
 * parameters are added, so the arguments list is the only data handed on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Data.SqlClient;
using System.Activities;
using System.Web.Services;
using System.Runtime.Remoting;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PolicyExecutor
{
    public sealed class GetBIOSInformation: ScriptActivity
    {
        public GetBIOSInformation()
        {
            DisplayName = "Get BIOS Information";
        }

        #region Result Args
        /// <summary>
        /// Each output's property name is repeated as a literal string in Execute, so renaming a
        /// property means changing both places to keep the argument name and the property in step.
        /// </summary>
        public OutArgument<string> SMBIOSBIOSVersion { get; set; }

        public OutArgument<string> SMBIOSMajorVersion { get; set; }

        public OutArgument<string> SMBIOSMinorVersion { get; set; }

        public OutArgument<string> Name { get; set; }

        public OutArgument<string> Manufacturer { get; set; }

        public OutArgument<string> SerialNumber { get; set; }

        public OutArgument<string> Version { get; set; }

        public OutArgument<string> Description { get; set; }

        public OutArgument<string> Status { get; set; }

        public OutArgument<string> BuidNumber { get; set; }

        public OutArgument<string> ReleaseDate { get; set; }

        public OutArgument<string> CurrentLanguage { get; set; }

        #endregion

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lstScriptArgs = new List<ScriptArgument>();
            // Clearing the inherited run-parameter dictionary drops entries left by a previous
            // execution. Nothing is put back into it in this activity.
            m_dicRunParameters.Clear();

            // This overload receives the context and the OutArgument itself instead of a fetched
            // value. All twelve outputs and Result pass false as the last flag.
            lstScriptArgs.Add(new ScriptArgument("SMBIOSBIOSVersion", typeof(string), context, SMBIOSBIOSVersion, false));

            lstScriptArgs.Add(new ScriptArgument("SMBIOSMajorVersion", typeof(string), context, SMBIOSMajorVersion, false));

            lstScriptArgs.Add(new ScriptArgument("SMBIOSMinorVersion", typeof(string), context, SMBIOSMinorVersion, false));

            lstScriptArgs.Add(new ScriptArgument("Name", typeof(string), context, Name, false));

            lstScriptArgs.Add(new ScriptArgument("Manufacturer", typeof(string), context, Manufacturer, false));

            lstScriptArgs.Add(new ScriptArgument("SerialNumber", typeof(string), context, SerialNumber, false));

            lstScriptArgs.Add(new ScriptArgument("Version", typeof(string), context, Version, false));

            lstScriptArgs.Add(new ScriptArgument("Description", typeof(string), context, Description, false));

            lstScriptArgs.Add(new ScriptArgument("Status", typeof(string), context, Status, false));

            lstScriptArgs.Add(new ScriptArgument("BuidNumber", typeof(string), context, BuidNumber, false));

            lstScriptArgs.Add(new ScriptArgument("ReleaseDate", typeof(string), context, ReleaseDate, false));

            lstScriptArgs.Add(new ScriptArgument("CurrentLanguage", typeof(string), context, CurrentLanguage, false));

            // Result is added last and is typed int, unlike the string outputs before it.
            lstScriptArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            ExecuteDebug(lstScriptArgs);
        }
    }
}

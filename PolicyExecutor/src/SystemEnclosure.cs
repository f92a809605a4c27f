/*
 * Defines an activity with no inputs that returns system enclosure details as nine string outputs
 * plus the integer Result. Execute clears m_dicRunParameters, appends one ScriptArgument per
 * output, each named exactly like its property and built with the context and false, and hands the
 * ten entries to ExecuteDebug. It does not override CacheMetadata.
 */
using System;
using System.Collections.Generic;
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;
using System.Management.Automation;

namespace PolicyExecutor
{
    public sealed class SystemEnclosure : ScriptActivity
    {
        public SystemEnclosure()
        {
            this.DisplayName = "System Enclosure Information";
        }

        public OutArgument<String> Manufacturer { get; set; }
        public OutArgument<String> Model { get; set; }
        public OutArgument<String> SerialNumber { get; set; }
        public OutArgument<String> SMBIOSAssetTag { get; set; }
        /// <summary>
        /// All nine outputs, including LockPresent and PoweredOn, are strings, and each
        /// ScriptArgument below declares System.String to match.
        /// </summary>
        public OutArgument<String> LockPresent { get; set; }
        public OutArgument<String> HeatGeneration { get; set; }
        public OutArgument<String> PoweredOn { get; set; }
        public OutArgument<String> Tag { get; set; }
        public OutArgument<String> SecurityStatus { get; set; }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lstArgs = new List<ScriptArgument>();
            // Clears the shared run parameters even though this activity links no items.
            m_dicRunParameters.Clear();
            
            lstArgs.Add(new ScriptArgument("Manufacturer",
                typeof(System.String),
                context,
                Manufacturer,
                false));

            lstArgs.Add(new ScriptArgument("Model",
                typeof(System.String),
                context,
                Model,
                false));

            lstArgs.Add(new ScriptArgument("SerialNumber",
                typeof(System.String),
                context,
                SerialNumber,
                false));

            lstArgs.Add(new ScriptArgument("SMBIOSAssetTag",
                typeof(System.String),
                context,
                SMBIOSAssetTag,
                false));

            lstArgs.Add(new ScriptArgument("LockPresent",
                typeof(System.String),
                context,
                LockPresent,
                false));

            lstArgs.Add(new ScriptArgument("HeatGeneration",
                typeof(System.String),
                context,
                HeatGeneration,
                false));

            lstArgs.Add(new ScriptArgument("PoweredOn",
                typeof(System.String),
                context,
                PoweredOn,
                false));

            lstArgs.Add(new ScriptArgument("Tag",
                typeof(System.String),
                context,
                Tag,
                false));

            lstArgs.Add(new ScriptArgument("SecurityStatus",
                typeof(System.String),
                context,
                SecurityStatus,
                false));

            // Result is the only Int32 entry, and it is appended after all nine string outputs.
            lstArgs.Add(new ScriptArgument("Result",
                typeof(System.Int32),
                context,
                Result,
                false));

            // The list goes to the debug runner only, and nothing is read back here; the values
            // come back through the bound OutArguments.
            ExecuteDebug(lstArgs);
        }
    }
}

/*
 * Defines an activity that passes a backup name to the base ScriptActivity's script and chooses
 * how to run it by OS version. Execute reads IsVistaOrAbove and branches. When it is false, only
 * Result is bound and ExecuteDebug runs. Otherwise OutPut_64 and Result are bound and Execute64bit
 * runs with no runspace type and XML output.
 */
using System.Collections.Generic;
using System.Activities;
using System.Management.Automation;
using System.Security.Principal;

namespace PolicyExecutor
{
	public sealed class RemoveWebConfigurationBackup : ScriptActivity
	{
		public RemoveWebConfigurationBackup()
			: base()
		{
			DisplayName = "Remove Web Configuration Backup";
			// The flag's default comes from OS detection when the activity is constructed, not
			// when it runs.
			IsVistaOrAbove = PolicyExecutor.Utils.OSDetection.isVistaOrAbove();
		}

		public InArgument<string> BackupName { get; set; }

		public string BackupName_DisplayArg { get; set; }

		public InArgument<object> BackupName_Item { get; set; }

		public string BackupName_ItemProp { get; set; }

		public OutArgument<string> OutPut_64 { get; set; }

		public InArgument<bool> IsVistaOrAbove { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "BackupName", BackupName_DisplayArg);
        }

		protected override void Execute(NativeActivityContext context)
		{
			List<ScriptArgument> lArgs = new List<ScriptArgument>();

			m_dicRunParameters.Clear();
			
			lArgs.Add(new ScriptArgument("BackupName", BackupName_ItemProp, typeof(string), BackupName.Get(context), BackupName.Direction.ToString(), true));
			AddLinkedOjbect("BackupName", BackupName_Item.Get(context));
			// The bool flag is passed to the script with type string.
			lArgs.Add(new ScriptArgument("IsVistaOrAbove", typeof(string), IsVistaOrAbove.Get(context), IsVistaOrAbove.Direction.ToString(), true, false));
            
            // The early return keeps the 64-bit path and its OutPut_64 binding out of the older-OS
            // case.
            if (!IsVistaOrAbove.Get(context)) {

                lArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

                ExecuteDebug(lArgs);
                return;
            }

			lArgs.Add(new ScriptArgument("OutPut_64", typeof(string), context, OutPut_64, false));
			lArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));			

            Execute64bit(lArgs, ExecutionEngineEnums.RunspaceType.rtNone, OutputType.Xml);
		}
	}
}

/*
 * Restores a saved web configuration chosen by backup name and runs the script one of two ways
 * depending on the operating system. The OS check happens when the activity object is constructed,
 * and its result is stored in IsVistaOrAbove. Execute reads that value to choose between
 * ExecuteDebug and the 64-bit path.
 */
using System.Collections.Generic;
using System.Activities;

using PolicyExecutor.Utils;

namespace PolicyExecutor
{
    [DefaultTemplate("RestoreWebConfiguration")]
    public sealed class RestoreWebConfiguration : ScriptActivity
    {
        public RestoreWebConfiguration()
        {
            this.DisplayName = "Restore Web Configuration";
            // Evaluated once at construction, so the value reflects the machine where the activity
            // object was created.
            this.IsVistaOrAbove = OSDetection.isVistaOrAbove();
        }


        /// <summary>
        /// Sixteen choices: Backup, then Backup1 through Backup15.
        /// </summary>
        [DefaultName("Backup Name")]
        [Options("Backup,Backup1,Backup2,Backup3,Backup4,Backup5,Backup6,Backup7,Backup8,Backup9,Backup10,Backup11,Backup12,Backup13,Backup14,Backup15")]
        public InArgument<string> BackupName { get; set; }
        public string BackupName_DisplayArg
        {
            get;
            set;
        }

        [IsPropertyRefer]
        public InArgument<object> BackupName_Item
        {
            get;
            set;
        }

        public string BackupName_ItemProp
        {
            get;
            set;
        }

        [DefaultName("Output 64 Bit")]
        public OutArgument<string> OutPut_64 { get; set; }

        public InArgument<bool> IsVistaOrAbove { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // Only BackupName is checked. IsVistaOrAbove is set by the constructor.
            ValidateRequiredString(metadata, "BackupName", BackupName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            scriptArguments.Add(new ScriptArgument("BackupName", this.BackupName_ItemProp, typeof(string), this.BackupName.Get(context), this.BackupName.Direction.ToString(), true));
            this.AddLinkedOjbect("BackupName", this.BackupName_Item.Get(context));
            // The flag is sent to the script and is also used for the branch below.
            scriptArguments.Add(new ScriptArgument("IsVistaOrAbove", typeof(string), this.IsVistaOrAbove.Get(context), this.IsVistaOrAbove.Direction.ToString(), true, false));

            // When the flag is false, ExecuteDebug runs with Result alone. When it is true, the
            // OutPut_64 binding is added and Execute64bit runs with XML output.
            if (!this.IsVistaOrAbove.Get(context))
            {
                scriptArguments.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

                this.ExecuteDebug(scriptArguments);
            }
            else
            {

                scriptArguments.Add(new ScriptArgument("OutPut_64", typeof(string), context, this.OutPut_64, false));
                scriptArguments.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

                this.Execute64bit(scriptArguments, ExecutionEngineEnums.RunspaceType.rtNone, OutputType.Xml);

            }

        }


    }
}

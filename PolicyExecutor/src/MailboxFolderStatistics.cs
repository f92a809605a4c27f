/*
 * Defines a workflow activity that sends an Email value and a Folder value to the ScriptActivity
 * base and receives a folder statistics collection back. Unlike most of its sibling activities it
 * has no CacheMetadata override, so only the RequiredArgument on Folder is enforced at validation.
 * Execute adds Email with its linked item and Folder as inputs, then three outputs. It runs them
 * through Execute64bit with no runspace type and XML output instead of ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Activities;
using System.Resources;

namespace PolicyExecutor
{
    #region "Activity"

    public sealed class MailboxFolderStatistics : ScriptActivity
    {


        #region "Arguments"

        public InArgument<System.String> Computer { get; set; }

        public String Computer_DisplayArg { get; set; }

        public InArgument<System.Object> Computer_Item { get; set; }

        public String Computer_ItemProp { get; set; }

        public InArgument<System.String> Email { get; set; }

        public String Email_DisplayArg { get; set; }

        public InArgument<System.Object> Email_Item { get; set; }

        public String Email_ItemProp { get; set; }

        [RequiredArgument]
        public InArgument<System.String> Folder { get; set; }

        /// <summary>
        /// OutPut_64 and FolderStatistics are outputs; Execute binds them through the
        /// ScriptArgument list alongside Result.
        /// </summary>
        public OutArgument<System.String> OutPut_64 { get; set; }

        public OutArgument<System.Collections.Generic.IEnumerable<System.Object>> FolderStatistics { get; set; }

        #endregion

        #region "Constructors"

        public MailboxFolderStatistics()
        {
            this.DisplayName = "Mailbox Folder Statistics";
        }


        #endregion

        #region "Methods"

        protected override void Execute(NativeActivityContext context)
        {

            System.Collections.Generic.List<ScriptArgument> ScriptlArguements = new System.Collections.Generic.List<ScriptArgument>();
            this.m_dicRunParameters.Clear();


            ScriptlArguements.Add(new ScriptArgument("Email", this.Email_ItemProp, typeof(System.String),  this.Email.Get(context), this.Email.Direction.ToString(), true));
            AddLinkedOjbect("Email", this.Email_Item.Get(context));
            ScriptlArguements.Add(new ScriptArgument("Folder", typeof(System.String),  this.Folder.Get(context), this.Folder.Direction.ToString(), true));

            ScriptlArguements.Add(new ScriptArgument("OutPut_64", typeof(System.String),  context, this.OutPut_64, false));
            ScriptlArguements.Add(new ScriptArgument("FolderStatistics", typeof(System.Collections.Generic.IEnumerable<System.Object>),  context, this.FolderStatistics, false));
            ScriptlArguements.Add(new ScriptArgument("Result", typeof(System.Int32),  context, this.Result, false));

            // Execute64bit takes the runspace type and output type as extra arguments, which the
            // ExecuteDebug calls in the other activities do not pass; here they are rtNone and
            // Xml.
            base.Execute64bit(ScriptlArguements, ExecutionEngineEnums.RunspaceType.rtNone, ScriptActivity.OutputType.Xml);

        }

        #endregion
    }

    #endregion


}

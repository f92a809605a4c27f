/*
 * Builds the argument list for a script from the Email input and runs it through Execute64bit,
 * binding OutPut_64 and Result as outputs. Email can be typed text or a property of a linked item.
 * CacheMetadata reports a validation error through ValidateRequiredString when the Email display
 * text is missing.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Diagnostics;
using PolicyExecutor.Utils;

namespace PolicyExecutor
{
    public sealed class DeleteMailbox : ScriptActivity 
    {
        public InArgument<String> Email { get; set; }

        public String Email_DisplayArg { get; set; }

        public InArgument<Object> Email_Item { get; set; }

        public String Email_ItemProp { get; set; }

        public OutArgument<String> OutPut_64 { get; set; }

        public DeleteMailbox() 
        {
            DisplayName = "Delete Mailbox";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata) 
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Email", Email_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context) 
        {
            // Prepare script and parameters
            List<ScriptArgument> parameters = new List<ScriptArgument>();
            // Cleared before linking so that items linked in an earlier run of this instance are
            // not carried over.
            m_dicRunParameters.Clear();
            parameters.Add(new ScriptArgument("Email", Email_ItemProp, typeof(string), Email.Get(context), Email.Direction.ToString(), true));
            AddLinkedOjbect("Email", Email_Item.Get(context));
            parameters.Add(new ScriptArgument("OutPut_64", typeof(string), context, OutPut_64, false));
            parameters.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            // The script runs only in a 64-bit process; in a 32-bit process this method returns
            // without running anything.
            if (OSDetection.Is64BitProc(Process.GetCurrentProcess()))
            {
                this.Execute64bit(parameters, ExecutionEngineEnums.RunspaceType.rtNone, OutputType.Xml);
            }
        }
    }
}

/*
 * Workflow activity that passes a required email value to a script run and declares a string
 * output, OutPut_64, plus the inherited Result. Unlike most activities in this group, it runs
 * through Execute64bit, with no runspace type and XML output, rather than ExecuteDebug.
 */
using System.Activities;

namespace PolicyExecutor
{
    public sealed class EnableOOF : ScriptActivity
    {
        public EnableOOF()
        {
            DisplayName = "Enable Out Of Office";
        }
                
        public InArgument<string> Email { get; set; }
        public string Email_DisplayArg { get; set; }
        public InArgument<object> Email_Item { get; set; }
        public string Email_ItemProp { get; set; }
        public OutArgument<string> OutPut_64 { get; set; }
        
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // The label "Email" and the display text go to the shared required-string check, so an
            // empty Email entry fails validation before the activity can run.
            ValidateRequiredString(metadata, "Email", Email_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            var scriptArgs = new System.Collections.Generic.List<ScriptArgument>();

            // Cleared first so linked-object entries from a previous run of this instance do not
            // carry over.
            m_dicRunParameters.Clear();

            scriptArgs.Add(new ScriptArgument("Email", Email_ItemProp, typeof(string), Email.Get(context), Email.Direction.ToString(), true));
            AddLinkedOjbect("Email", Email_Item.Get(context));
            scriptArgs.Add(new ScriptArgument("OutPut_64", typeof(string), context, OutPut_64, false));
            scriptArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            // Both the runspace type and the output format are fixed here, so callers cannot
            // change them.
            Execute64bit(scriptArgs, ExecutionEngineEnums.RunspaceType.rtNone, ScriptActivity.OutputType.Xml);
        }
    }
}

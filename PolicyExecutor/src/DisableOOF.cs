/*
 * Workflow activity that takes one email address input and runs through Execute64bit rather than
 * ExecuteDebug. It passes no runspace type and asks for XML output. CacheMetadata requires the
 * email string. Execute adds the email argument with its linked item, then three outputs:
 * OutPut_64, ResultString and Result.
 */
using System;
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class DisableOOF : ScriptActivity
    {
        public DisableOOF()
        {
            DisplayName = "Disable Out Of Office";
        }

        //Variables
        public InArgument<System.String> Email { get; set; }
        public System.String Email_DisplayArg { get; set; }
        public InArgument<System.Object> Email_Item { get; set; }
        public System.String Email_ItemProp { get; set; }

        //Outputs
        public OutArgument<System.String> OutPut_64 { get; set; }
        /// <summary>
        /// Second string output, added to the argument list after OutPut_64.
        /// </summary>
        public OutArgument<System.String> ResultString { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Only Email is validated, because it is the sole input.
            ValidateRequiredString(metadata, "Email", Email_DisplayArg);
        }
 
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> Arguments = new List<ScriptArgument>();
            this.m_dicRunParameters.Clear();    // force parameters to be rebuilt

            //Add arguments to list
            Arguments.Add(new ScriptArgument("Email", Email_ItemProp, typeof(System.String), Email.Get(context), Email.Direction.ToString(), true));
            AddLinkedOjbect("Email", Email_Item.Get(context));

            Arguments.Add(new ScriptArgument("OutPut_64", typeof(System.String), context, OutPut_64, false));
            Arguments.Add(new ScriptArgument("ResultString", typeof(System.String), context, ResultString, false));
            Arguments.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            // The runspace type rtNone and output type Xml are fixed here, not configurable per
            // activity instance.
            Execute64bit(Arguments, ExecutionEngineEnums.RunspaceType.rtNone, OutputType.Xml);
        }
    }
}

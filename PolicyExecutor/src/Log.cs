/*
 * Passes Message to ExecuteDebug, taking it as typed text or from a property of a linked item, and
 * binds LogMessage and Result as outputs for the script. CacheMetadata adds a validation error
 * through ValidateRequiredString when the Message display text is absent.
 */
using System;
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class Log : ScriptActivity
    {
        
        public Log()
        {
            DisplayName = "Log";
        }

        public InArgument<String> Message { get; set; }

        public String Message_DisplayArg { get; set; }

        public InArgument<Object> Message_Item { get; set; }

        public String Message_ItemProp { get; set; }

        public OutArgument<String> LogMessage { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Message", Message_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            // Prepare script and parameters
            List<ScriptArgument> parameters = new List<ScriptArgument>();
            // Cleared before linking so that an item from an earlier run of this instance does not
            // stay attached.
            m_dicRunParameters.Clear();
            parameters.Add(new ScriptArgument("Message", Message_ItemProp, typeof(string), Message.Get(context), Message.Direction.ToString(), true));
            AddLinkedOjbect("Message", Message_Item.Get(context));
            // LogMessage is an output that the script fills, while Message is only an input.
            parameters.Add(new ScriptArgument("LogMessage", typeof(string), context, LogMessage, false));
            parameters.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            this.ExecuteDebug(parameters);
        }
    }
}

using System.Activities;

namespace PolicyExecutor
{
    /// <summary>
    /// This policy activity will log someone off of a machine.
    /// </summary>
    public sealed class LogOffCurrentUser : ScriptActivity
    {
        /// <summary>
        /// Remote computer name, needs to be lower cased if the computer is part of a domain.
        /// </summary>
        public InArgument<string> Computer { get; set; }
        /// <summary>
        /// Designer-side companions of Computer: the display text checked in CacheMetadata, an
        /// optional linked object and the property name read from it.
        /// </summary>
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }

        /// <summary>
        /// Forwarded to the script as a plain value; it has no linked-object or item-property form.
        /// </summary>
        public InArgument<bool> Force { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public LogOffCurrentUser()
            : base()
        {
            this.DisplayName = "Log Off Current User";
            // Defaults to false so the script gets an explicit value when the policy does not set
            // one.
            Force = false;
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Rejects the activity at validation time when no computer name was entered, so
            // Execute is not reached without it.
            ValidateRequiredString(metadata, "Computer Name", Computer_DisplayArg);
        }

        /// <summary>
        /// Update the host environment with this information so the script can be properly run.
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            var arguments = new System.Collections.Generic.List<ScriptArgument>();
            // The run parameters belong to the instance, so they are cleared on each execution to
            // drop values left by an earlier run.
            m_dicRunParameters.Clear();

            // Computer
            arguments.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(string), Computer.Get(context), Computer.Direction.ToString(), true));
            // Registers the optional linked object under the same name as the argument it feeds.
            AddLinkedOjbect("Computer", Computer_Item.Get(context));

            arguments.Add(new ScriptArgument("Force", typeof(bool), Force.Get(context), Force.Direction.ToString(), true));
            // Result is an output the script writes back into the workflow context, not an input.
            arguments.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(arguments);
        }
    }
}

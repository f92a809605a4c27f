using System.Activities;

namespace PolicyExecutor
{
    /// <summary>
    /// This policy activity will restart a computer.
    /// </summary>
    public sealed class RestartSystem : ScriptActivity
    {
        /// <summary>
        /// Remote computer name, needs to be lower cased if the computer is part of a domain.
        /// </summary>
        public InArgument<string> Computer { get; set; }
        /// <summary>
        /// Display text, linked object and item property for Computer; only the display text is
        /// validated.
        /// </summary>
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }

        public InArgument<bool> Background { get; set; }

        public InArgument<bool> Force { get; set; }

        public InArgument<bool> Confirm { get; set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public RestartSystem()
            : base()
        {
            DisplayName = "Restart System";
            // All three switches default to false so the script always receives explicit boolean
            // values.
            Background = false;
            Confirm = false;
            Force = false;
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Validation runs at design and load time, so a missing computer name fails before any
            // restart is attempted.
            ValidateRequiredString(metadata, "Computer", Computer_DisplayArg);
        }

        /// <summary>
        /// Update the host environment with this information so the script can be properly run.
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            var arguments = new System.Collections.Generic.List<ScriptArgument>();
            // Clears parameters left from a previous run of this activity instance.
            m_dicRunParameters.Clear();

            // Computer
            arguments.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(string), Computer.Get(context), Computer.Direction.ToString(), true));
            // The linked object is keyed by the argument name "Computer" so the two stay paired.
            AddLinkedOjbect("Computer", Computer_Item.Get(context));
            arguments.Add(new ScriptArgument("Force", typeof(bool), Force.Get(context), Force.Direction.ToString(), true));
            arguments.Add(new ScriptArgument("Background", typeof(bool), Background.Get(context), Background.Direction.ToString(), true));
            // Unlike Force and Background, Confirm is passed with the final flag false.
            arguments.Add(new ScriptArgument("Confirm", typeof(bool), Confirm.Get(context), Confirm.Direction.ToString(), false));
            // Result comes back from the script as an int through the workflow context.
            arguments.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(arguments);
        }
    }
}

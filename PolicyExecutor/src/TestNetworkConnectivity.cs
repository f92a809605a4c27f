using System.Activities;

namespace PolicyExecutor
{
    /// <summary>
    /// Workflow activity that sends a required destination, To, to a script run and declares a
    /// string Status output alongside Result. CacheMetadata checks only To. Execute clears the
    /// run-parameter dictionary, adds To with its linked object, adds the two outputs and calls
    /// ExecuteDebug.
    /// </summary>
    public sealed class TestNetworkConnectivity : ScriptActivity
    {
        public TestNetworkConnectivity()
        {
            DisplayName = "Test Network Connectivity";
        }

        public InArgument<string> To { get; set; }
        public string To_DisplayArg { get; set; }
        public InArgument<object> To_Item { get; set; }
        public string To_ItemProp { get; set; }
        public InArgument<string> From { get; set; }
        public string From_DisplayArg { get; set; }
        public InArgument<object> From_Item { get; set; }
        public string From_ItemProp { get; set; }
        public OutArgument<string> Status { get; set; }
        
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // To is the only input checked, so From may be left empty.
            ValidateRequiredString(metadata, "To", To_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            var scriptArgs = new System.Collections.Generic.List<ScriptArgument>();

            // Emptied before the linked object for To is added, so leftover entries from an
            // earlier run are not sent.
            m_dicRunParameters.Clear();

            scriptArgs.Add(new ScriptArgument("To", To_ItemProp, typeof(bool), To.Get(context), To.Direction.ToString(), true));
            AddLinkedOjbect("To", To_Item.Get(context));
            scriptArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            // Status comes after Result in the list, and both use the output form that takes the
            // context and the OutArgument.
            scriptArgs.Add(new ScriptArgument("Status", typeof(string), context, Status, false));

            ExecuteDebug(scriptArgs);
        }
    }
}

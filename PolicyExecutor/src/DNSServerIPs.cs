/*
 * Workflow activity that sends one computer value to a script run and declares a collection output
 * named DNSServerIPlist alongside the inherited integer Result. CacheMetadata adds no
 * required-value check of its own. Execute empties the run-parameter dictionary, builds the
 * argument list, attaches the computer's linked object and hands the list to ExecuteDebug.
 */
using System.Activities;

namespace PolicyExecutor
{
    public sealed class DNSServerIPs : ScriptActivity
    {
        public DNSServerIPs()
        {
            DisplayName = "DNS Server IPs";
        }

        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }
        public OutArgument<System.Collections.Generic.IEnumerable<object>> DNSServerIPlist { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context)
        {
            var scriptArgs = new System.Collections.Generic.List<ScriptArgument>();

            // Emptied before any argument is built, so this run starts with no entries left over
            // from an earlier execution of the same activity instance.
            m_dicRunParameters.Clear();

            scriptArgs.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(string), Computer.Get(context), Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", Computer_Item.Get(context));
            // Output arguments use a different overload: they pass the context and the OutArgument
            // itself rather than a value read from it.
            scriptArgs.Add(new ScriptArgument("DNSServerIPlist", typeof(System.Collections.Generic.IEnumerable<object>), context, DNSServerIPlist, false));
            scriptArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(scriptArgs);
        }
    }
}

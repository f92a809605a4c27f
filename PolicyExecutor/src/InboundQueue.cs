using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    /// <summary>
    /// Reports the inbound replication queue for the servers chosen by DSAType and DSAList and
    /// returns the entries in QueueResults.
    /// </summary>
    public sealed class InboundQueue : ScriptActivity
    {
        /// <summary>
        /// constructor
        /// </summary>
        public InboundQueue()
        {
            // Display caption for the designer.
            this.DisplayName = "Inbound Queue";

            // DSAType defaults to Local, which needs no DSAList; ReplicationPartners defaults to
            // All instead.
            DSAType = "Local";

        }

        /// <summary>
        /// Status: Required when DSAType is Site or DC
        /// </summary>
        public InArgument<string> DSAList { get; set; }

        /// <summary>
        /// Retains the argument name as designed in the policy for display
        /// </summary>
        public string DSAList_DisplayArg { get; set; }

        /// <summary>
        /// Set currently to object so that input values can be anything -
        /// datetime for example cannot be set to string
        /// </summary>
        public InArgument<object> DSAList_Item { get; set; }

        /// <summary>
        /// Retains the systemobject property that when selected from a drop down when
        /// linking activities
        /// </summary>
        public string DSAList_ItemProp { get; set; }

        // Status: Required, default = Local
        [RequiredArgument]
        public InArgument<string> DSAType { get; set; }

        /// <summary>
        /// Status: Required
        /// </summary>
        public OutArgument<IEnumerable<object>> QueueResults { get; set; }

        /// <summary>
        /// Same rule as ReplicationPartners: DSAList is required only when DSAType is the literal
        /// Site or DC.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // Must run first so DSAType holds its expression.
            base.CacheMetadata(metadata);

            // Note: The Expression Literal here needs special treatment as older .NET Frameworks sometimes just
            // shows up as a literal

            System.Activities.Expressions.Literal<string> dsaTypeLiteral = this.DSAType == null ? null :
                this.DSAType.Expression as System.Activities.Expressions.Literal<string>;
            // A non-literal DSAType gives null, so the check below is skipped and only run time
            // can tell the value.
            string dsaTypeValue = dsaTypeLiteral == null ? null : dsaTypeLiteral.Value;

            // Case-sensitive, so "site" or "dc" in lower case does not require DSAList.
            if (string.Compare("Site", dsaTypeValue) == 0 || string.Compare("DC", dsaTypeValue) == 0)
            {
                // Checks the designer name of the list, not a runtime value.
                ValidateRequiredString(metadata, "DSAList", DSAList_DisplayArg);
            }
        }

        /// <summary>
        /// this method will execute each time the activity is run. All defined parameters,
        /// properties, and variables will be loaded into the runspace from dynamic options
        /// properties (runspace options)
        /// </summary>
        /// <param name="context"></param>
        protected override void Execute(NativeActivityContext context)
        {
            // create the argument list
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();

            // clear the dictionary that holds the ef parameters
            m_dicRunParameters.Clear();

            // DSAList is always sent, empty for Local; the script must allow an empty string.
            scriptArguments.Add(new ScriptArgument("DSAList", DSAList_ItemProp, typeof(string),
                DSAList.Get(context), DSAList.Direction.ToString(), true));

            // Take the Item that was passed in and add it to the linked objects in the base class -
            // would be nice to incorporate addlinkedobject within AddArgument but the procedures
            // are built where some arguments are merely added to the list
            AddLinkedOjbect("DSAList", DSAList_Item.Get(context));

            // DSAType is set only in the designer and has no linked item.
            scriptArguments.Add(new ScriptArgument("DSAType", typeof(string), 
                DSAType.Get(context), DSAType.Direction.ToString(), true));

            // OUTPUT
            scriptArguments.Add(new ScriptArgument("QueueResults", typeof(IEnumerable<object>), context,
            QueueResults, false));

            // Return code of the script.
            scriptArguments.Add(new ScriptArgument("Result", typeof(int), context,
                this.Result, false));

            // if debugging, execute the script with debugging
            ExecuteDebug(scriptArguments);
        }
    }
}

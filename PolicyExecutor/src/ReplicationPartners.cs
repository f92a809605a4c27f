using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{

    /// <summary>
    /// Lists replication partners for the directory servers chosen by DSAType and DSAList,
    /// optionally only those reporting errors, and returns them in RepPartners.
    /// </summary>
    public sealed class ReplicationPartners : ScriptActivity
    {
        // VARIABLES
        /// <summary>
        /// Status: Required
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

        /// <summary>
        /// Status: Optional
        /// </summary>
        public InArgument<string> NamingContext { get; set; }

        /// <summary>
        /// Retains the argument name as designed in the policy for display
        /// </summary>
        public string NamingContext_DisplayArg { get; set; }

        /// <summary>
        /// Set currently to object so that input values can be anything -
        /// datetime for example cannot be set to string
        /// </summary>
        public InArgument<object> NamingContext_Item { get; set; }

        /// <summary>
        /// Retains the systemobject property that when selected from a drop down when
        /// linking activities
        /// </summary>
        public string NamingContext_ItemProp { get; set; }

        /// <summary>
        /// Status: Required
        /// </summary>
        [RequiredArgument]
        public InArgument<string> DSAType { get; set; }

        /// <summary>
        /// Status: Required
        /// </summary>
        [RequiredArgument]
        public InArgument<bool> ErrorsOnly { get; set; }


        // OUTPUT
        // Set currently to object to accept any type of input
        /// <summary>
        /// Status: Required
        /// </summary>
        public OutArgument<IEnumerable<object>> RepPartners { get; set; }

        /// <summary>
        /// DSAType defaults to All, which never requires a DSAList; only Site or DC does.
        /// </summary>
        public ReplicationPartners()
        {
            // Display caption for the designer.
            DisplayName = "Replication Partners";

            // Status: Optional - Default beginning with framework 1.5 is false
            ErrorsOnly = false;

            // make the AD a required argument with a default value of All
            DSAType = "All";
        }

        /// <summary>
        /// DSAList is required only when DSAType is the literal Site or DC. For example DSAType =
        /// "DC" with no list gives a validation error, while "All" or "Local" with no list passes.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // Must run first so that the argument expressions read below are populated.
            base.CacheMetadata(metadata);

            // Note: The Expression Literal here needs special treatment as older .NET Frameworks sometimes just
            // shows up as a literal

            System.Activities.Expressions.Literal<string> dsaTypeLiteral = this.DSAType == null ? null :
                this.DSAType.Expression as System.Activities.Expressions.Literal<string>;
            // A DSAType bound to an expression rather than a literal yields null here, so the
            // DSAList check is skipped and the value is known only at run time.
            string dsaTypeValue = dsaTypeLiteral == null ? null : dsaTypeLiteral.Value;

            // string.Compare is case-sensitive, so "dc" or "site" does not trigger the required
            // DSAList check.
            if (string.Compare("Site", dsaTypeValue) == 0 || string.Compare("DC", dsaTypeValue) == 0)
            {
                // The display argument name, not the runtime value, is what gets checked, since at
                // design time only the designer name is known.
                ValidateRequiredString(metadata, "DSAList", DSAList_DisplayArg);
            }
        }

        /// <summary>
        /// Passes the server list, naming context, server type and error filter to the script, then
        /// collects RepPartners and the return code.
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            // create the argument list
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();

            // clear the dictionary that holds the ef parameters
            m_dicRunParameters.Clear();

            // DSAList is always sent, even when empty for All or Local; the script must cope with
            // an empty string, since nulls reach PowerShell as empty strings.
            scriptArguments.Add(new ScriptArgument("DSAList", DSAList_ItemProp, typeof(string),
                DSAList.Get(context), DSAList.Direction.ToString(), true));

            // Take the Item that was passed in and add it to the linked objects in the base class -
            // would be nice to incorporate addlinkedobject within AddArgument but the procedures
            // are built where some arguments are merely added to the list
            AddLinkedOjbect("DSAList", DSAList_Item.Get(context));

            // The naming context is optional but sent with the same flag as the required
            // arguments.
            scriptArguments.Add(new ScriptArgument("NamingContext", NamingContext_ItemProp, typeof(string),
                NamingContext.Get(context), NamingContext.Direction.ToString(), true));

            // Records where a linked naming context came from, matching the other item arguments.
            AddLinkedOjbect("NamingContext", NamingContext_Item.Get(context));

            // DSAType has no item or linked object because it is chosen directly in the designer,
            // not linked from another activity.
            scriptArguments.Add(new ScriptArgument("DSAType", typeof(string),
                DSAType.Get(context), DSAType.Direction.ToString(), true));

            // ErrorsOnly is a bool argument but is declared to the script as typeof(string), so
            // the script receives it as a string value.
            scriptArguments.Add(new ScriptArgument("ErrorsOnly", typeof(string),
                ErrorsOnly.Get(context), ErrorsOnly.Direction.ToString(), true));

            // OUTPUT
            scriptArguments.Add(new ScriptArgument("RepPartners", typeof(IEnumerable<object>), context,
                RepPartners, false));

            // Result carries the script's return code back to the workflow; each activity adds it.
            scriptArguments.Add(new ScriptArgument("Result", typeof(int), context,
                this.Result, false));

            // if debugging, execute the script with debugging
            ExecuteDebug(scriptArguments);
        }
    }
}

/*
 * Workflow activity that takes a computer name and exposes a Value output. It has no design-time
 * validation of its own. Execute builds the computer argument with its linked object, adds the
 * Value and Result output entries, and calls ExecuteDebug.
 */
using System.Activities;
using System.Activities.Statements;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PolicyExecutor
{
    public sealed class GetOSType : ScriptActivity
    {
        /// <summary>
        /// Unlike the neighbouring activities, it sets no DisplayName.
        /// </summary>
        public GetOSType()
		{
		}

        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }

        public OutArgument<string> Value { get; set; }
        /// <summary>
        /// With no CacheMetadata override here, Computer gets only the base class's checks.
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lParms = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            lParms.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(string), Computer.Get(context), Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", Computer_Item.Get(context));
            lParms.Add(new ScriptArgument("Value", typeof(IEnumerable<object>), context, Value, false));
            lParms.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(lParms);
        }
    }
}

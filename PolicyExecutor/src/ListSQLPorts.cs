/*
 * Defines an activity that asks the base ScriptActivity's script for a computer's SQL ports.
 * Computer must have a display value at design time. Execute passes Computer with its linked item,
 * binds Result and PortList, and calls ExecuteDebug.
 */
using System.Collections.Generic;
using System.Activities;
using System.Management.Automation;
using System.Security.Principal;

namespace PolicyExecutor
{
	public sealed class ListSQLPorts : ScriptActivity
	{
		public ListSQLPorts()
			: base()
		{
			DisplayName = "List SQL Ports";
		}

		public InArgument<string> Computer { get; set; }

		public string Computer_DisplayArg { get; set; }

		public InArgument<object> Computer_Item { get; set; }

		public string Computer_ItemProp { get; set; }

		public OutArgument<IEnumerable<object>> PortList { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Computer", Computer_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
		{
			List<ScriptArgument> lArgs = new List<ScriptArgument>();

			// Unlike ListSQLInstances, no AssemblyName argument is added here, so the script
			// receives only Computer and the two outputs.
			m_dicRunParameters.Clear();
            lArgs.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(string), Computer.Get(context), Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", Computer_Item.Get(context));
            
			lArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

			lArgs.Add(new ScriptArgument("PortList", typeof(IEnumerable<object>), context, PortList, false));

			ExecuteDebug(lArgs);
		}
	}
}

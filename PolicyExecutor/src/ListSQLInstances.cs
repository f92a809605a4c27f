/*
 * Defines an activity that asks the base ScriptActivity's script for a computer's SQL instances.
 * It requires a Computer display value at design time. Execute passes Computer with its linked
 * item, the inherited AssemblyName, a Result binding and an InstanceList output binding, then runs
 * ExecuteDebug.
 */
using System.Collections.Generic;
using System.Activities;
using System.Management.Automation;
using System.Security.Principal;

namespace PolicyExecutor
{
	public sealed class ListSQLInstances : ScriptActivity
	{
		public ListSQLInstances()
			: base()
		{
			DisplayName = "List SQL Instances";
		}

		public InArgument<string> Computer { get; set; }

		public string Computer_DisplayArg { get; set; }

		public InArgument<object> Computer_Item { get; set; }

		public string Computer_ItemProp { get; set; }

		/// <summary>
		/// Typed as IEnumerable of object, so the bound output carries whatever items the script
		/// returns, uncast.
		/// </summary>
		public OutArgument<IEnumerable<object>> InstanceList { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Computer", Computer_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
		{
			List<ScriptArgument> lArgs = new List<ScriptArgument>();

			m_dicRunParameters.Clear();
            lArgs.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(string), Computer.Get(context), Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", Computer_Item.Get(context));

			// AssemblyName comes from the base class, uses the overload with an extra false flag,
			// and has no linked object.
			lArgs.Add(new ScriptArgument("AssemblyName", typeof(string), AssemblyName.Get(context), AssemblyName.Direction.ToString(), true, false));
			
			lArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

			lArgs.Add(new ScriptArgument("InstanceList", typeof(IEnumerable<object>), context, InstanceList, false));

			ExecuteDebug(lArgs);
		}
	}
}

/*
 * Workflow activity that passes a Computer name, given directly or from a property of a linked
 * item, to ExecuteDebug and gets back a DNSZones list and Result. It does not override
 * CacheMetadata, so Computer gets no design-time check here, and it sets no display name of its
 * own.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using PolicyExecutor;

namespace PolicyExecutor
{
	public sealed class ZonesList : ScriptActivity
	{
		#region Arguments
		public InArgument<String> Computer {get; set;}
		public String Computer_DisplayArg {get; set;}
		public InArgument<Object> Computer_Item {get; set;}
		public String Computer_ItemProp {get; set;}
		public OutArgument<IEnumerable<Object>> DNSZones {get; set;}
		#endregion

		protected override void Execute(NativeActivityContext context)
		{
			List<ScriptArgument> argList = new List<ScriptArgument>();
			m_dicRunParameters.Clear();
			argList.Add(new ScriptArgument("Computer", this.Computer_ItemProp, typeof(String), this.Computer.Get(context), this.Computer.Direction.ToString(), true));
			AddLinkedOjbect("Computer", this.Computer_Item.Get(context));
			argList.Add(new ScriptArgument("DNSZones", typeof(IEnumerable<Object>), context, DNSZones, false));
			argList.Add(new ScriptArgument("Result", typeof(int), context, base.Result, false));
			ExecuteDebug(argList);
		}
	}
}

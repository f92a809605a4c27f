/*
 * Workflow activity that passes a Service name, given directly or from a property of a linked
 * item, and a StartupType string to ExecuteDebug, and gets back Result. Service must have display
 * text at design time, and StartupType must be bound because of its RequiredArgument attribute.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using PolicyExecutor;

namespace PolicyExecutor
{
	public sealed class SetServiceStartupType : ScriptActivity
	{

		public SetServiceStartupType()
		{
			DisplayName = "Set Service Startup Type";
		}

		#region Arguments
		public InArgument<String> Service {get; set;}
		public String Service_DisplayArg {get; set;}
		public InArgument<Object> Service_Item {get; set;}
		public String Service_ItemProp {get; set;}
		[RequiredArgument]
		public InArgument<String> StartupType {get; set;}
		#endregion

		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
			base.CacheMetadata(metadata);
			ValidateRequiredString(metadata, "Service", this.Service_DisplayArg);
		}

		protected override void Execute(NativeActivityContext context)
		{
			List<ScriptArgument> argList = new List<ScriptArgument>();
			m_dicRunParameters.Clear();
			argList.Add(new ScriptArgument("Service", this.Service_ItemProp, typeof(String), this.Service.Get(context), this.Service.Direction.ToString(), true));
			AddLinkedOjbect("Service", this.Service_Item.Get(context));
			// StartupType uses the overload without an item property and has no linked object, so
			// it can only be a direct value.
			argList.Add(new ScriptArgument("StartupType", typeof(String), this.StartupType.Get(context), this.StartupType.Direction.ToString(), true));
			argList.Add(new ScriptArgument("Result", typeof(int), context, base.Result, false));
			ExecuteDebug(argList);
		}
	}
}

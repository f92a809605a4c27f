/*
 * Workflow activity that takes one Computer input, either as a direct string or from a property of
 * a linked item, and hands it with the inherited Result to ExecuteDebug as a list of script
 * arguments; at design time only Computer's display text is checked.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using PolicyExecutor;


namespace PolicyExecutor
{
	public sealed class DisableCDROM : ScriptActivity
	{

		public DisableCDROM()
		{
			DisplayName = "Disable CDROM Drive";
		}

		#region Arguments
		public InArgument<String> Computer {get; set;}
		public String Computer_DisplayArg {get; set;}
		public InArgument<Object> Computer_Item {get; set;}
		public String Computer_ItemProp {get; set;}
		#endregion

		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
			base.CacheMetadata(metadata);
			ValidateRequiredString(metadata, "Computer", this.Computer_DisplayArg);
		}

		protected override void Execute(NativeActivityContext context)
		{
			List<ScriptArgument> argList = new List<ScriptArgument>();
			// Cleared on every run before any argument is gathered, so parameters from an earlier
			// run of this instance are not reused.
			m_dicRunParameters.Clear();
			argList.Add(new ScriptArgument("Computer", this.Computer_ItemProp, typeof(String), this.Computer.Get(context), this.Computer.Direction.ToString(), true));
			AddLinkedOjbect("Computer", this.Computer_Item.Get(context));
			argList.Add(new ScriptArgument("Result", typeof(int), context, base.Result, false));
			ExecuteDebug(argList);
		}
	}
}

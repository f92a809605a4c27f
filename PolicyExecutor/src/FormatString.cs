/*
 * Workflow activity that hands two inputs, Input0 and Input1, and a Text argument to a script
 * through ExecuteDebug, and gets back FormattedString and Result. Each input may be a direct
 * string or a property of a linked item. So each is added as a ScriptArgument carrying its
 * property name, and then its linked object is added under the same name. Text must be bound
 * because of its RequiredArgument attribute, while the design-time check covers Input0 only.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using PolicyExecutor;

namespace PolicyExecutor
{
	public sealed class FormatString : ScriptActivity
	{

		public FormatString()
		{
			DisplayName = "Format String";
		}

		#region Arguments
		public InArgument<String> Input0 {get; set;}
		public String Input0_DisplayArg {get; set;}
		public InArgument<Object> Input0_Item {get; set;}
		public String Input0_ItemProp {get; set;}
		public InArgument<String> Input1 {get; set;}
		public String Input1_DisplayArg {get; set;}
		public InArgument<Object> Input1_Item {get; set;}
		public String Input1_ItemProp {get; set;}
		/// <summary>
		/// Text may be a direct value or come from a linked item property.
		/// </summary>
		[RequiredArgument]
		public InArgument<String> Text {get; set;}
		public String Text_DisplayArg {get; set;}
		public InArgument<Object> Text_Item {get; set;}
		public String Text_ItemProp {get; set;}
		public OutArgument<String> FormattedString {get; set;}
		#endregion

		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
			base.CacheMetadata(metadata);
			// Input1 is not checked, so a workflow can supply just Input0 and Text.
			ValidateRequiredString(metadata, "Input0", this.Input0_DisplayArg);
		}

		protected override void Execute(NativeActivityContext context)
		{
			List<ScriptArgument> argList = new List<ScriptArgument>();
			m_dicRunParameters.Clear();
			// Input0 and its linked item go under the same name, Input0; Input1 and Text repeat
			// this pairing below.
			argList.Add(new ScriptArgument("Input0", this.Input0_ItemProp, typeof(String), this.Input0.Get(context), this.Input0.Direction.ToString(), true));
			AddLinkedOjbect("Input0", this.Input0_Item.Get(context));
			argList.Add(new ScriptArgument("Input1", this.Input1_ItemProp, typeof(String), this.Input1.Get(context), this.Input1.Direction.ToString(), true));
			AddLinkedOjbect("Input1", this.Input1_Item.Get(context));
			// Passed with its property name and linked item, because Text can come from a
			// linked item.
			argList.Add(new ScriptArgument("Text", this.Text_ItemProp, typeof(String), this.Text.Get(context), this.Text.Direction.ToString(), true));
			AddLinkedOjbect("Text", this.Text_Item.Get(context));
			argList.Add(new ScriptArgument("Result", typeof(int), context, base.Result, false));
			argList.Add(new ScriptArgument("FormattedString", typeof(String), context, FormattedString, false));
			ExecuteDebug(argList);
		}
	}
}

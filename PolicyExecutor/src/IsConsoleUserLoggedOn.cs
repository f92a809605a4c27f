/*
 * Defines an activity that passes a computer and a user name to the base ScriptActivity's script
 * and binds two outputs, Result and Conditional. Both inputs must have display values at design
 * time. Execute resets the run parameters, adds each input with its item property, and links each
 * item object. It then adds the output bindings and calls ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using System.Activities;
using System.Management.Automation;
using System.Security.Principal;

namespace PolicyExecutor
{
	public sealed class IsConsoleUserLoggedOn : ScriptActivity
	{
		public InArgument<string> Computer { get; set; }

		public string Computer_DisplayArg { get; set; }

		public InArgument<object> Computer_Item { get; set; }

		public string Computer_ItemProp { get; set; }

		public InArgument<string> User { get; set; }

		public string User_DisplayArg { get; set; }

		public InArgument<object> User_Item { get; set; }

		public string User_ItemProp { get; set; }

		/// <summary>
		/// Conditional is a string output that is filled through the context binding added in
		/// Execute.
		/// </summary>
		public OutArgument<string> Conditional { get; set; }

		public IsConsoleUserLoggedOn()
			: base()
		{
			DisplayName = "Is Console User Logged On";
		}

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "User", User_DisplayArg);
            ValidateRequiredString(metadata, "Computer", Computer_DisplayArg);
        }

		protected override void Execute(NativeActivityContext context)
		{
			List<ScriptArgument> lArgs = new List<ScriptArgument>();
			
			m_dicRunParameters.Clear();
            
			lArgs.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(string), Computer.Get(context), Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", Computer_Item.Get(context));
            
			// The User input is exposed to the script as UserName, and its linked object uses the
			// same name, so the script-side name differs from the property.
			lArgs.Add(new ScriptArgument("UserName", User_ItemProp, typeof(string), User.Get(context), User.Direction.ToString(), true));
            AddLinkedOjbect("UserName", User_Item.Get(context));
            
			lArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

			lArgs.Add(new ScriptArgument("Conditional", typeof(string), context, Conditional, false));

			ExecuteDebug(lArgs);
		}
	}
}

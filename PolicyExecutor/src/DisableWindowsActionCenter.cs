using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
	/// <summary>
	/// Runs a stored script that takes no inputs; only the status code is returned.
	/// </summary>
	public sealed class DisableWindowsActionCenter : ScriptActivity
	{
		#region Constructor
		public DisableWindowsActionCenter()
		{
			DisplayName = "Disable Windows Action Center";
		}
		#endregion

		#region Activity Properties

		#endregion

		#region Code Activity Methods

		// CacheMetadata is used to register design-time properties such as Arguments, Variables and ChildActivities.
		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
			base.CacheMetadata(metadata);
		}

		// The NativeActivityContext captures the execution context for an instance of NativeActivity.
		protected override void Execute(NativeActivityContext context)
		{
			List<ScriptArgument> inputs = new List<ScriptArgument>();
			this.m_dicRunParameters.Clear();


			// Result is the only argument passed to the script.
			inputs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
			ExecuteDebug(inputs);
		}
		#endregion
	}
}

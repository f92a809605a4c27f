using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
	/// <summary>
	/// Reads the Windows product key through the stored script.
	/// </summary>
	public sealed class GetWindowsProductKey : ScriptActivity
	{
		#region Constructor
		public GetWindowsProductKey()
		{
			DisplayName = "Get Windows Product Key";
		}
		#endregion

		#region Activity Properties
		public OutArgument<string> ProductKey { get; set; }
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

			// The script's output is named WindowsProductKey, which differs from the property name
			// ProductKey.
			inputs.Add(new ScriptArgument("WindowsProductKey", typeof(string), context, ProductKey, false));
			inputs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
			ExecuteDebug(inputs);
		}
		#endregion
	}
}

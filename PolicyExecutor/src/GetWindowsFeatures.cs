/*
 * Workflow activity with no inputs of its own: it passes the inherited AssemblyName value and two
 * outputs, the AvailableFeatures list and Result, to ExecuteDebug.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using PolicyExecutor;

namespace PolicyExecutor
{
	public sealed class GetWindowsFeatures : ScriptActivity
	{

		public GetWindowsFeatures()
		{
			DisplayName = "Get Windows Features";
		}

		#region Arguments
		public OutArgument<IEnumerable<Object>> AvailableFeatures {get; set;}
		#endregion

		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
			// Adds no checks beyond the base class, since this activity declares no inputs.
			base.CacheMetadata(metadata);
		}

		protected override void Execute(NativeActivityContext context)
		{
			List<ScriptArgument> argList = new List<ScriptArgument>();
			m_dicRunParameters.Clear();
			// AssemblyName has no item property and no linked object, so it is passed only as a
			// direct value.
			argList.Add(new ScriptArgument("AssemblyName", typeof(String), AssemblyName.Get(context), AssemblyName.Direction.ToString(), true, false));
			argList.Add(new ScriptArgument("AvailableFeatures", typeof(IEnumerable<Object>), context, AvailableFeatures, false));
			argList.Add(new ScriptArgument("Result", typeof(int), context, base.Result, false));
			ExecuteDebug(argList);
		}
	}
}

/*
 * Workflow activity that passes a folder path and the inherited AssemblyName to a script. It
 * returns the folder's access entries in ResourceAclList along with Result. Execute builds the
 * arguments in order and runs them through ExecuteDebug, and CacheMetadata reports a validation
 * error when the path's designer text is blank.
 */
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
	public sealed class GetFolderPermissions : ScriptActivity
	{
		#region Constructor
		public GetFolderPermissions()
		{
			DisplayName = "Get Folder Permissions";
		}
		#endregion

		#region Activity Properties
		[RequiredArgumentAttribute()]
		public InArgument<string> ResourcePath { get; set; }
		public string ResourcePath_DisplayArg { get; set; }
		public InArgument<object> ResourcePath_Item { get; set; }
		public string ResourcePath_ItemProp { get; set; }
		public OutArgument<IEnumerable<object>> ResourceAclList { get; set; }

		#endregion

		#region Code Activity Methods
		// CacheMetadata is used to register design-time properties such as Arguments, Variables and ChildActivities.
		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
			base.CacheMetadata(metadata);

			// Adds an error labelled "Folder Path" when the designer text is null, empty or only
			// whitespace. The IsNullOrWhiteSpace test alone already covers all three cases.
			if (string.IsNullOrEmpty(ResourcePath_DisplayArg) || string.IsNullOrWhiteSpace(ResourcePath_DisplayArg))
				AddValidationError(metadata, "Folder Path");
		}

		// The NativeActivityContext captures the execution context for an instance of NativeActivity.
		protected override void Execute(NativeActivityContext context)
		{
			List<ScriptArgument> inputs = new List<ScriptArgument>();
			m_dicRunParameters.Clear();

			inputs.Add(new ScriptArgument("ResourcePath", ResourcePath_ItemProp, typeof(string), ResourcePath.Get(context), ResourcePath.Direction.ToString(), true));
			AddLinkedOjbect("ResourcePath", ResourcePath_Item.Get(context));

            // AssemblyName is an inherited argument. It is passed with a different ScriptArgument
            // overload and has no linked object.
            inputs.Add(new ScriptArgument("AssemblyName", typeof(string), AssemblyName.Get(context), AssemblyName.Direction.ToString(), true, false));

            // Bound as IEnumerable<object> so the script can return a list of entries.
            inputs.Add(new ScriptArgument("ResourceAclList", typeof(IEnumerable<object>), context, ResourceAclList, false));
			inputs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

			ExecuteDebug(inputs);
		}
		#endregion
	}
}

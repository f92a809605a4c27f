/*
 * Workflow activity that passes a resource path and the inherited AssemblyName value to
 * ExecuteDebug. It returns a list of objects in ResourceAclList plus an integer Result.
 * CacheMetadata runs its own blank check on the path's display text instead of calling
 * ValidateRequiredString.
 */
using System;
using System.Activities;
using System.Collections.Generic;


namespace PolicyExecutor
{
    public sealed class GetFilePermissions : ScriptActivity
    {
        public InArgument<string> ResourcePath { get; set; }
        public string ResourcePath_DisplayArg { get; set; }
        public InArgument<object> ResourcePath_Item { get; set; }
        public string ResourcePath_ItemProp { get; set; }

        public OutArgument<IEnumerable<object>> ResourceAclList { get; set; }

        public GetFilePermissions()
        {
            DisplayName = "Get File Permissions";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // The test catches null, empty and whitespace-only text. For example, "  " is neither
            // null nor "", but Trim() yields "", so the "File Path" error is added. Null is tested
            // first, so Trim is never called on null.
            if (this.ResourcePath_DisplayArg == null || this.ResourcePath_DisplayArg == "" || this.ResourcePath_DisplayArg.Trim() == "")
                this.AddValidationError(metadata, "File Path");
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> iaa = new List<ScriptArgument>();

            this.m_dicRunParameters.Clear();
            iaa.Add(new ScriptArgument("ResourcePath", this.ResourcePath_ItemProp, typeof(string), this.ResourcePath.Get(context), this.ResourcePath.Direction.ToString(), true));
            this.AddLinkedOjbect("ResourcePath", this.ResourcePath_Item.Get(context));
            // AssemblyName is inherited, not declared here; its entry uses an overload with a
            // second trailing flag set to false.
            iaa.Add(new ScriptArgument("AssemblyName", typeof(string), this.AssemblyName.Get(context), this.AssemblyName.Direction.ToString(), true, false));
            // This collection output passes an extra false flag that the Result entry does not.
            iaa.Add(new ScriptArgument("ResourceAclList", typeof(IEnumerable<object>), context, this.ResourceAclList, false));
            iaa.Add(new ScriptArgument("Result", typeof(System.Int32), context, this.Result));


            this.ExecuteDebug(iaa);
        }
    }
}

/*
 * A workflow activity that passes one SharedFile string, its linked item and the inherited Result
 * to ExecuteDebug.
 */
using System;
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class RemoveNetworkShare : ScriptActivity
    {
        public RemoveNetworkShare()
        {
            this.DisplayName = "Remove Network Share";
        }

        /// <summary>
        /// RequiredArgument makes the workflow runtime report a validation error if SharedFile is
        /// not bound. This comes on top of the ValidateRequiredString check on its display text in
        /// CacheMetadata.
        /// </summary>
        [RequiredArgument]
        public InArgument<string> SharedFile { get; set; }
        public String SharedFile_DisplayArg { get; set; }
        public InArgument<object> SharedFile_Item { get; set; }
        public String SharedFile_ItemProp { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "SharedFile", this.SharedFile_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> dArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
dArgs.Add(new ScriptArgument("SharedFile", this.SharedFile_ItemProp, typeof(String), this.SharedFile.Get(context), this.SharedFile.Direction.ToString(), true));
// SharedFile_Item must be non-null, since Get is called on it directly.
AddLinkedOjbect("SharedFile", this.SharedFile_Item.Get(context));
          	dArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            ExecuteDebug(dArgs);
        }   
    }
}

/*
 * Workflow activity that passes a folder and a destination to a script through ExecuteDebug and
 * reads back only Result. Each input has a runtime argument, designer text, a linked object and an
 * item property name. CacheMetadata checks both designer texts, and Execute adds each input
 * followed by its linked object and then Result.
 */
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed  class MoveFolder : ScriptActivity
    {
        #region Constructor
        public MoveFolder()
        {
            DisplayName = "Move Folder";
        }
        #endregion

        #region Activity Properties
		/// <summary>
		/// Required by the workflow runtime; CacheMetadata also checks Folder_DisplayArg.
		/// </summary>
		[RequiredArgumentAttribute()]
        public InArgument<string> Folder { get; set; }
        public string Folder_DisplayArg { get; set; }
        public InArgument<object> Folder_Item { get; set; }
        public string Folder_ItemProp { get; set; }
		[RequiredArgumentAttribute()]
        public InArgument<string> NewLocation { get; set; }
        public string NewLocation_DisplayArg { get; set; }
        /// <summary>
        /// The linked-object property for the destination is NewLocationn_Item; Execute reads it
        /// under this name but registers it as "NewLocation".
        /// </summary>
        public InArgument<object> NewLocationn_Item { get; set; }
        public string NewLocation_ItemProp { get; set; }
        #endregion

        #region Code Activity Methods
        // CacheMetadata is used to register design-time properties such as Arguments, Variables and ChildActivities.
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Folder", Folder_DisplayArg);
            // The label passed here is "New Location", with a space, while the script argument is
            // named "NewLocation".
            ValidateRequiredString(metadata, "New Location", NewLocation_DisplayArg);
        }

        // The NativeActivityContext captures the execution context for an instance of NativeActivity.
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> inputs = new List<ScriptArgument>();
            this.m_dicRunParameters.Clear();

            // Input built from the runtime value, the item property name and the argument's
            // direction.
            inputs.Add(new ScriptArgument("Folder", this.Folder_ItemProp, typeof(string), Folder.Get(context), this.Folder.Direction.ToString(), true));
            this.AddLinkedOjbect("Folder", this.Folder_Item.Get(context));
            inputs.Add(new ScriptArgument("NewLocation", this.NewLocation_ItemProp, typeof(string), NewLocation.Get(context), this.NewLocation.Direction.ToString(), true));
            // Reads NewLocationn_Item and registers it under "NewLocation", matching the input
            // argument's name.
            this.AddLinkedOjbect("NewLocation", this.NewLocationn_Item.Get(context));
            // Result is added last, after both inputs.
            inputs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(inputs);
        }
        #endregion
    }
}

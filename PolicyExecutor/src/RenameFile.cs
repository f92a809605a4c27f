/*
 * Defines a workflow activity that renames a file by running a script with two string inputs.
 * CacheMetadata checks both inputs at design time, and Execute builds the script arguments in a
 * fixed order, FileName, NewName, then Result, before handing them to ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Activities;
using System.Resources;

namespace PolicyExecutor
{
    #region "Activity"

    public sealed class RenameFile : ScriptActivity
    {

        /// <summary>
        /// The display name set here is what the designer shows until a workflow renames the
        /// activity.
        /// </summary>
        public RenameFile()
        {
            this.DisplayName = "Rename File";
        }


        #region "Arguments"

        /// <summary>
        /// Each input comes as four members: the argument, a display string used by validation, a
        /// linked item object and an item property name.
        /// </summary>
        public InArgument<System.String> FileName { get; set; }

        public String FileName_DisplayArg { get; set; }

        public InArgument<System.Object> FileName_Item { get; set; }

        public String FileName_ItemProp { get; set; }

        public InArgument<System.String> NewName { get; set; }

        public String NewName_DisplayArg { get; set; }

        public InArgument<System.Object> NewName_Item { get; set; }

        public String NewName_ItemProp { get; set; }

        #endregion

        #region "Constructors"

        #endregion

        #region "Methods"

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // Both the current and the new name must be supplied at design time.
            ValidateRequiredString(metadata, "FileName", FileName_DisplayArg);
            ValidateRequiredString(metadata, "NewName", NewName_DisplayArg);
            
        }


        protected override void Execute(NativeActivityContext context)
        {

            System.Collections.Generic.List<ScriptArgument> ScriptlArguements = new System.Collections.Generic.List<ScriptArgument>();
            // Clearing the run parameters before any argument is built stops values from a
            // previous run of this activity from carrying into this one.
            this.m_dicRunParameters.Clear();


            // Each name is sent with its item property and its linked item under the same argument
            // name.
            ScriptlArguements.Add(new ScriptArgument("FileName", this.FileName_ItemProp, typeof(System.String),  this.FileName.Get(context), this.FileName.Direction.ToString(), true));
            AddLinkedOjbect("FileName", this.FileName_Item.Get(context));
            ScriptlArguements.Add(new ScriptArgument("NewName", this.NewName_ItemProp, typeof(System.String),  this.NewName.Get(context), this.NewName.Direction.ToString(), true));
            AddLinkedOjbect("NewName", this.NewName_Item.Get(context));
            // Result is the only output; the script reports success or failure through it.
            ScriptlArguements.Add(new ScriptArgument("Result", typeof(System.Int32),  context, this.Result, false));

            // ExecuteDebug receives the arguments in the order they were added.
            this.ExecuteDebug(ScriptlArguements);

        }

        #endregion
    }

    #endregion


}

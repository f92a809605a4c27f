/*
 * Workflow activity that packs a description and a restore-point type into script arguments and
 * hands them to the inherited ExecuteDebug run, with the integer Result bound through the last
 * argument. CacheMetadata checks the description's display text at design time, and Execute
 * rebuilds the argument list and the linked-object dictionary on every run.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Activities.Statements;
using System.Windows.Markup;
using System.Diagnostics.CodeAnalysis;
using System.CodeDom;
using System.ComponentModel;
using PolicyExecutor;


namespace PolicyExecutor
{
    public sealed class CreateRestorePoint : ScriptActivity
    {
        public CreateRestorePoint()
        {
            // The base constructor has already copied the default DisplayName into TypeName, so
            // this label changes only what is shown, not the TypeName later passed to
            // ScriptObject.
            this.DisplayName = "Create Restore Point";
        }

        public InArgument<string> Description { get; set; }
        public string Description_DisplayArg { get; set; }
        public InArgument<object> Description_Item { get; set; } //For Look up Item Types
        public string Description_ItemProp { get; set; }

        [RequiredArgument]
        public InArgument<string> RestorePointType { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // Only the display text is checked here; RestorePointType relies on its
            // RequiredArgument attribute instead.
            this.ValidateRequiredString(metadata, "Description", Description_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {

            List<ScriptArgument> args = new List<ScriptArgument>();

            // The dictionary lives on the instance and Add rejects duplicate keys, so it must be
            // emptied before a repeated run.
            m_dicRunParameters.Clear();
            args.Add(new ScriptArgument("Description", this.Description_ItemProp, typeof(string), Description.Get(context), this.Description.Direction.ToString(), true, new ResultFormatterString("Description")));
            AddLinkedOjbect("Description", this.Description_Item.Get(context));
            args.Add(new ScriptArgument("RestorePointType", typeof(string), RestorePointType.Get(context), this.RestorePointType.Direction.ToString(), true, new ResultFormatterString("RestorePointType")));
            args.Add(new ScriptArgument("Result", typeof(Int32), context, this.Result, false, new ResultFormatterString("Results")));

            ExecuteDebug(args);

        }
    }
}

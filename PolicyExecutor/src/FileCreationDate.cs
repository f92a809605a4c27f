/*
 * Workflow activity that sends one file name to the inherited script run and receives a DateTime
 * in Date plus an integer Result, both bound through output ScriptArguments built with the
 * activity context. Only the file name's display text is validated at design time.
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
    public sealed class FileCreationDate : ScriptActivity
    {
        public FileCreationDate()
        {
            this.DisplayName = "File Creation Date";
        }

        public InArgument<string> FileName { get; set; }
        public string FileName_DisplayArg { get; set; }
        public InArgument<object> FileName_Item { get; set; } //For Look up Item Types
        public string FileName_ItemProp { get; set; }

        public OutArgument<DateTime> Date {get;set;}

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            this.ValidateRequiredString(metadata, "FileName", FileName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {

            List<ScriptArgument> args = new List<ScriptArgument>();

            // Cleared first, because a leftover FileName key from an earlier run would make the
            // dictionary Add in AddLinkedOjbect throw.
            m_dicRunParameters.Clear();
            args.Add(new ScriptArgument("FileName", this.FileName_ItemProp, typeof(string), FileName.Get(context), this.FileName.Direction.ToString(), true));
            AddLinkedOjbect("FileName", this.FileName_Item.Get(context));
            // Unlike the input above, these are built from the context and the OutArgument itself
            // rather than from a fetched value.
            args.Add(new ScriptArgument("Date", typeof(DateTime), context, this.Date));
            args.Add(new ScriptArgument("Result", typeof(Int32), context, this.Result));

            ExecuteDebug(args);

        }
    }
}

/*
 * Workflow activity that passes a drive string to the inherited script run and exposes two
 * outputs, a double DiskSpace and a string FreeDiskSpace, alongside the integer Result.
 * Design-time validation requires only the drive's display text. Each execution clears the
 * linked-object dictionary and rebuilds the argument list, adding the drive's lookup item only
 * when it is non-null.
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
    public sealed class GetAvailableDiskSpace : ScriptActivity
    {
        public GetAvailableDiskSpace()
        {
            // Replaces the name found by the base constructor's lookup; TypeName keeps the class
            // name captured before this line.
            this.DisplayName = "Get Available Disk Space (GB)";
        }

        public InArgument<string> Drive { get; set; }
        public string Drive_DisplayArg { get; set; }
        public InArgument<object> Drive_Item { get; set; } //For Look up Item Types
        public string Drive_ItemProp { get; set; }

        public OutArgument<double> DiskSpace { get; set; }
        public OutArgument<string> FreeDiskSpace { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            this.ValidateRequiredString(metadata, "Drive", Drive_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {

            List<ScriptArgument> args = new List<ScriptArgument>();

            // Prevents a duplicate-key exception from AddLinkedOjbect when the same instance runs
            // again.
            m_dicRunParameters.Clear();
            args.Add(new ScriptArgument("Drive", this.Drive_ItemProp, typeof(string), Drive.Get(context), this.Drive.Direction.ToString(), true));
            AddLinkedOjbect("Drive", this.Drive_Item.Get(context));
            args.Add(new ScriptArgument("DiskSpace", typeof(double), context, this.DiskSpace));
            args.Add(new ScriptArgument("FreeDiskSpace", typeof(string), context, this.FreeDiskSpace));
            args.Add(new ScriptArgument("Result", typeof(Int32), context, this.Result));

            ExecuteDebug(args);

        }
    }
}

/*
 * Defines a workflow activity that hands one file name to a script run by its base class.
 * CacheMetadata reports a validation error unless the FileName display text is present. Execute
 * builds the argument list, registers any linked item, adds an integer Result output and runs the
 * script through ExecuteDebug.
 */
using System.Collections.Generic;
using System.Activities;
using System.Management.Automation;
using System.Security.Principal;

namespace PolicyExecutor 
{
    /// <summary>
    /// Workflow step that deletes the given file through a script.
    /// </summary>
    public sealed class DeleteFile : ScriptActivity
    {
        public DeleteFile()
            : base()
        {
            DisplayName = "Delete File";
        }

        public InArgument<string> FileName { get; set; }

        public string FileName_DisplayArg { get; set; }

        public InArgument<object> FileName_Item { get; set; }

        public string FileName_ItemProp { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "FileName", FileName_DisplayArg);
        }
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lArgs = new List<ScriptArgument>();

            // Run parameters are cleared so an earlier run does not leak into this one.
            m_dicRunParameters.Clear();

            lArgs.Add(new ScriptArgument("FileName", FileName_ItemProp, typeof(string), this.FileName.Get(context), this.FileName.Direction.ToString(), true));
            // The linked item is registered under "FileName", the same name as the argument it
            // feeds.
            AddLinkedOjbect("FileName", FileName_Item.Get(context));

            lArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            ExecuteDebug(lArgs);
        }
    }
}

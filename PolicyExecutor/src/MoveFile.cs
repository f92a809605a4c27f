/*
 * Moves a file by passing a source name, a destination and an overwrite flag to the shared script
 * runner, and each of these may be linked to an item property. FileName and Destination must have
 * display text to pass validation, while Overwrite is not checked. Execute adds each argument
 * followed by its linked object, then adds the inherited Result and calls ExecuteDebug.
 */
using System.Collections.Generic;
using System.Activities;
namespace PolicyExecutor
{
    [DefaultTemplate("MoveFile")]
    public sealed class MoveFile : ScriptActivity
    {
        public MoveFile()
        {
            this.DisplayName = "Move File";

        }

        [DefaultName("File Name")]
        public InArgument<string> FileName { get; set; }
        public string FileName_DisplayArg
        {
            get;
            set;
        }

        [IsPropertyRefer]
        public InArgument<object> FileName_Item
        {
            get;
            set;
        }

        public string FileName_ItemProp
        {
            get;
            set;
        }

        [DefaultName("Destination")]
        public InArgument<string> Destination { get; set; }
        public string Destination_DisplayArg
        {
            get;
            set;
        }

        [IsPropertyRefer]
        public InArgument<object> Destination_Item
        {
            get;
            set;
        }

        public string Destination_ItemProp
        {
            get;
            set;
        }

        /// <summary>
        /// A bool, unlike the other inputs. Its display text and linked property are still kept
        /// alongside it, as for the string fields.
        /// </summary>
        [DefaultName("Over Write")]
        public InArgument<bool> Overwrite { get; set; }
        public string Overwrite_DisplayArg
        {
            get;
            set;
        }

        /// <summary>
        /// Linked object for Overwrite. Execute registers it under the name "Overwrite".
        /// </summary>
        [IsPropertyRefer]
        public InArgument<object> Overwriten_Item
        {
            get;
            set;
        }

        public string Overwrite_ItemProp
        {
            get;
            set;
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // Overwrite_DisplayArg is not checked, so the flag may stay unset.
            ValidateRequiredString(metadata, "FileName", FileName_DisplayArg);
            ValidateRequiredString(metadata, "Destination", Destination_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            scriptArguments.Add(new ScriptArgument("FileName", this.FileName_ItemProp, typeof(string), this.FileName.Get(context), this.FileName.Direction.ToString(), true));

            this.AddLinkedOjbect("FileName", this.FileName_Item.Get(context));
            scriptArguments.Add(new ScriptArgument("Destination", this.Destination_ItemProp, typeof(string), this.Destination.Get(context), this.Destination.Direction.ToString(), true));

            this.AddLinkedOjbect("Destination", this.Destination_Item.Get(context));
            // Passed as typeof(bool) with false as the final flag, where the string inputs pass
            // true.
            scriptArguments.Add(new ScriptArgument("Overwrite", this.Overwrite_ItemProp, typeof(bool), this.Overwrite.Get(context), this.Overwrite.Direction.ToString(), false));

            // Registered under "Overwrite" so it pairs with the argument just added.
            this.AddLinkedOjbect("Overwrite", Overwriten_Item.Get(context));
            scriptArguments.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            this.ExecuteDebug(scriptArguments);

        }
    }
}

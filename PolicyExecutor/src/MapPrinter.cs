/*
 * Maps a network printer by passing one printer string, which may be linked to an item property,
 * to the shared script runner through ExecuteDebug, with the inherited Result as output.
 */
using System.Collections.Generic;
using System.Activities;
namespace PolicyExecutor
{
    [DefaultTemplate("MapPrinter")]
    public sealed class MapPrinter : ScriptActivity
    {
        [DefaultName("Printer")]
        public InArgument<string> Printer { get; set; }
        public string Printer_DisplayArg
        {
            get;
            set;
        }

        [IsPropertyRefer]
        public InArgument<object> Printer_Item
        {
            get;
            set;
        }

        public string Printer_ItemProp
        {
            get;
            set;
        }

        public MapPrinter()
        {
            this.DisplayName = "Map Network Printer";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // The check uses the field's display text, not its runtime value.
            ValidateRequiredString(metadata, "Printer", Printer_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();
            // Cleared on each run so parameters left over from an earlier execution do not mix
            // into this one.
            m_dicRunParameters.Clear();


            scriptArguments.Add(new ScriptArgument("Printer", this.Printer_ItemProp, typeof(string), this.Printer.Get(context), this.Printer.Direction.ToString(), true));
            this.AddLinkedOjbect("Printer", this.Printer_Item.Get(context));
            scriptArguments.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            this.ExecuteDebug(scriptArguments);
        }
    }
}

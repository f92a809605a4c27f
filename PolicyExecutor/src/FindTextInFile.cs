/*
 * Searches a file for a piece of text by passing the file, the search text and a
 * regular-expression switch to the shared script runner, with Found and Result bound as outputs.
 * File and SearchFor may each be linked to an item property. Both need display text to pass
 * validation.
 */
using System.Collections.Generic;
using System.Activities;
namespace PolicyExecutor
{
    [DefaultTemplate("FindInFile")]
    public sealed class FindTextInFile : ScriptActivity
    {
        public FindTextInFile()
        {
            this.DisplayName = "Find Text in File";
            // The bool converts implicitly to a literal InArgument, so plain-text search is the
            // default until the designer binds another value.
            this.UseRegularExpression = false;
        }

        [DefaultName("File")]
        public InArgument<string> File { get; set; }
        public string File_DisplayArg
        {
            get;
            set;
        }

        [IsPropertyRefer]
        public InArgument<object> File_Item
        {
            get;
            set;
        }

        public string File_ItemProp
        {
            get;
            set;
        }

        [DefaultName("Search For")]
        public InArgument<string> SearchFor { get; set; }
        public string SearchFor_DisplayArg
        {
            get;
            set;
        }

        [IsPropertyRefer]
        public InArgument<object> SearchFor_Item
        {
            get;
            set;
        }

        public string SearchFor_ItemProp
        {
            get;
            set;
        }

        /// <summary>
        /// This input is not linked to an item and is not validated. When left at its default, the
        /// script receives false.
        /// </summary>
        [DefaultName("Use Regular Expression")]
        public InArgument<bool> UseRegularExpression { get; set; }

        [DefaultName("Found")]
        public OutArgument<string> Found { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            ValidateRequiredString(metadata, "File", File_DisplayArg);
            ValidateRequiredString(metadata, "SearchFor", SearchFor_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            // Each linked input is added with its property name, and then its linked object is
            // registered under the same name.
            scriptArguments.Add(new ScriptArgument("File", this.File_ItemProp, typeof(string), this.File.Get(context), this.File.Direction.ToString(), true));

            this.AddLinkedOjbect("File", this.File_Item.Get(context));
            scriptArguments.Add(new ScriptArgument("SearchFor", this.SearchFor_ItemProp, typeof(string), this.SearchFor.Get(context), this.SearchFor.Direction.ToString(), true));

            this.AddLinkedOjbect("SearchFor", this.SearchFor_Item.Get(context));
            scriptArguments.Add(new ScriptArgument("UseRegularExpression", typeof(bool), this.UseRegularExpression.Get(context), this.UseRegularExpression.Direction.ToString(), true));

            scriptArguments.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));
            // Found is bound through the context to its OutArgument, the same way as Result.
            scriptArguments.Add(new ScriptArgument("Found", typeof(string), context, this.Found, false));

            this.ExecuteDebug(scriptArguments);
        }

    }
}

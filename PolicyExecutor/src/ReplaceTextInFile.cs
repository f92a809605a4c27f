/*
 * Passes a file path, the text to search for, the replacement text and a regex flag to a script
 * run through ExecuteDebug, with Result and Found as outputs. CacheMetadata reports a design-time
 * error when any of the three text inputs has no designer name. Execute rebuilds the
 * ScriptArgument list on every run and registers each input's linked item along the way.
 */
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class ReplaceTextInFile : ScriptActivity
    {
        //VARIABLES
        public InArgument<string> File { get; set; }
        /// <summary>
        /// Each text input is a set of four. _DisplayArg is checked at design time, _Item is
        /// registered as a linked object, and _ItemProp travels with the value in its
        /// ScriptArgument.
        /// </summary>
        public string File_DisplayArg { get; set; }
        public InArgument<object> File_Item { get; set; }
        public string File_ItemProp { get; set; }

        public InArgument<string> SearchFor { get; set; }
        public string SearchFor_DisplayArg { get; set; }
        public InArgument<object> SearchFor_Item { get; set; }
        public string SearchFor_ItemProp { get; set; }

        public InArgument<string> ReplaceWith { get; set; }
        public string ReplaceWith_DisplayArg { get; set; }
        public InArgument<object> ReplaceWith_Item { get; set; }
        public string ReplaceWith_ItemProp { get; set; }

        public InArgument<bool> UseRegularExpression { get; set; }
        
        // OUTPUT VARIABLES
        public OutArgument<string> Found { get; set; }

        public ReplaceTextInFile()
        {
            this.DisplayName = "Replace Text in File";
            // The implicit conversion from bool to InArgument<bool> sets a constant default, so
            // Execute reads false when the designer leaves the flag unset.
            UseRegularExpression = false;
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            ValidateRequiredString(metadata, "File", File_DisplayArg);
            ValidateRequiredString(metadata, "SearchFor", SearchFor_DisplayArg);
            ValidateRequiredString(metadata, "ReplaceWith", ReplaceWith_DisplayArg);
        }

        /// <summary>
        /// this method will execute each time the activity is run. All defined parameters, 
        /// properties, and variables will be loaded into the runspace from dynamic options 
        /// properties (runspace options)
        /// </summary>
        /// <param name="context"></param>
        protected override void Execute(NativeActivityContext context)
        {
            // create the argument list
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();
            // Entries left in the inherited dictionary by an earlier Execute on this instance are
            // removed before the new arguments are built.
            m_dicRunParameters.Clear();

            //INPUT VARIABLES
            scriptArguments.Add(new ScriptArgument("File", File_ItemProp, typeof(string),
                File.Get(context),  File.Direction.ToString(),  true));

            AddLinkedOjbect("File", File_Item.Get(context));

            scriptArguments.Add(new ScriptArgument("SearchFor", SearchFor_ItemProp, typeof(string),
                SearchFor.Get(context),  SearchFor.Direction.ToString(),  true));

            AddLinkedOjbect("SearchFor", SearchFor_Item.Get(context));

            scriptArguments.Add(new ScriptArgument("ReplaceWith", ReplaceWith_ItemProp, typeof(string),
                ReplaceWith.Get(context),  ReplaceWith.Direction.ToString(),  true));

            AddLinkedOjbect("ReplaceWith", ReplaceWith_Item.Get(context));

            // The flag has no _ItemProp or linked item, so it uses the ScriptArgument overload
            // without a property name.
            scriptArguments.Add(new ScriptArgument("UseRegularExpression",  typeof(bool),
                UseRegularExpression.Get(context),  UseRegularExpression.Direction.ToString(),  
                true));

            // create the return code as an output argument
            scriptArguments.Add(new ScriptArgument("Result", typeof(int),
                context, this.Result, false));

            // OUTPUT VARIABLE
            scriptArguments.Add(new ScriptArgument("Found", typeof(string),
                context, this.Found, false));

            // if debugging, execute the script with debugging
            ExecuteDebug(scriptArguments);
        }
    }
}

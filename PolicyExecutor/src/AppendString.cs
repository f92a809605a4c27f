/*
 * Gathers a collection of values into a script argument list and hands it to the shared script
 * runner, with Accumulator and the inherited Result bound as outputs. CacheMetadata checks the
 * Input field's display text before the workflow runs. Execute then builds the argument list in a
 * fixed order and calls ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using System.Activities;
namespace PolicyExecutor
{
    [DefaultTemplate("Append")]
    public sealed class AppendString : ScriptActivity
    {
        public AppendString()
        {
            this.DisplayName = "Append String";
        }


        /// <summary>
        /// Gets or sets the values to append together.
        /// </summary>
        public System.Activities.InArgument<IEnumerable<Object>> Input { get; set; }       

        /// <summary>
        /// Display text for the Input field. CacheMetadata passes it to ValidateRequiredString
        /// under the name "Input".
        /// </summary>
        public string Input_DisplayArg
        {
            get;
            set;
        }

        [IsPropertyRefer]
        public InArgument<object> Input_Item
        {
            get;
            set;
        }

        /// <summary>
        /// Linked property name that Execute hands to the script with the Input argument.
        /// </summary>
        public string Input_ItemProp
        {
            get;
            set;
        }

        /// <summary>
        ///Gets or sets the value which holds the appended strings.
        /// </summary>
        public OutArgument<IEnumerable<Object>> Accumulator { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            ValidateRequiredString(metadata, "Input", Input_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();
            // m_dicRunParameters is inherited state that outlasts a single run, so it is cleared
            // at the start of each run to keep entries from an earlier execution out of this one.
            m_dicRunParameters.Clear();

            scriptArguments.Add(new ScriptArgument("Input", this.Input_ItemProp, typeof(String), null, this.Input.Direction.ToString(), true));

            this.AddLinkedOjbect("Input", this.Input.Get(context));
            scriptArguments.Add(new ScriptArgument("Accumulator", typeof(IEnumerable<Object>), context, this.Accumulator, false));

            scriptArguments.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            this.ExecuteDebug(scriptArguments);

        }
    }
}

/*
 * Has no inputs and returns a profile collection and Result via ExecuteDebug. Execute clears
 * m_dicRunParameters and appends the two outputs.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class ListLocalProfiles : ScriptActivity
    {
        public ListLocalProfiles()
            : base()
        {
            DisplayName = "List Local Profile";
        }

        public OutArgument<IEnumerable<object>> ProfileList { get; set; }

        /// <summary>
        /// Delegates to the base only; with no _DisplayArg strings, there is nothing to validate.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lst = new List<ScriptArgument>();

            m_dicRunParameters.Clear();
            // Here Result is added before ProfileList, the reverse of most activities in these
            // files.
            lst.Add(new ScriptArgument(
                Name: "Result",
                Type: typeof(System.Int32),
                context: context,
                arg: this.Result,
                isInArgument: false));        

            // Typed IEnumerable<Object>, like the OutArgument it carries.
            lst.Add(new ScriptArgument(
                Name: "ProfileList",
                Type: typeof(System.Collections.Generic.IEnumerable<System.Object>),
                context: context,
                arg: ProfileList,
                isInArgument: false));


            ExecuteDebug(
                execArgs: lst);
        }
    }
}

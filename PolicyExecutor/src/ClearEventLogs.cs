/*
 * Passes one computer name to the inherited script runner and gets back only the integer Result.
 * Validation requires the name's display text. Execute clears the shared run-parameter dictionary,
 * adds the ComputerName input with its item-property name, records its linked item under the same
 * key, and sends the list to ExecuteDebug.
 */
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class ClearEventLogs : ScriptActivity
    {
        public ClearEventLogs()
        {
            this.DisplayName = "Clear Event Logs";
        }

        public InArgument<string> ComputerName { get; set; }
        public string ComputerName_DisplayArg { get; set; }
        public InArgument<object> ComputerName_Item { get; set; }
        public string ComputerName_ItemProp { get; set; }
        
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "ComputerName", ComputerName_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> inputParameters = new List<ScriptArgument>();

            m_dicRunParameters.Clear();
            inputParameters.Add(new ScriptArgument("ComputerName", ComputerName_ItemProp, typeof(string), ComputerName.Get(context), ComputerName.Direction.ToString(), true));
            AddLinkedOjbect("ComputerName", ComputerName_Item.Get(context));

            // Result uses the overload that takes the context and the inherited argument itself,
            // not a value read from it.
            inputParameters.Add(new ScriptArgument("Result", typeof(int), context, Result));

            ExecuteDebug(inputParameters);
        }
    }
}

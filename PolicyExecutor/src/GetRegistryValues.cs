/*
 * Reads values under a registry key. BaseKey is a required bound argument, and Key is also checked
 * as designer text. Execute strips a leading backslash from Key before passing it on. The values
 * come back through the Values out argument alongside the integer Result.
 */
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class GetRegistryValues : ScriptActivity 
    {
        /// <summary>
        /// RequiredArgument makes workflow validation demand a binding for BaseKey, so it needs no
        /// ValidateRequiredString call.
        /// </summary>
        [RequiredArgument]
        public InArgument<string> BaseKey { get; set; }
        public InArgument<string> Key { get; set; }
		public string Key_DisplayArg{ get; set; }
		public InArgument<object> Key_Item { get; set; }
		public string Key_ItemProp { get; set; }
		public OutArgument<IEnumerable<object>> Values { get; set; }

        public GetRegistryValues()
        {
            this.DisplayName = "Get Registry Values";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Key", Key_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> objArgs;
            objArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            // BaseKey has no item property or linked object, so the shorter ScriptArgument
            // overload is used.
            objArgs.Add(new ScriptArgument("BaseKey", typeof(string), BaseKey.Get(context), BaseKey.Direction.ToString(), true));
			// A key entered as "\Software\X" is passed as "Software\X" after RemoveLeadingString
			// with "\\".
			objArgs.Add(new ScriptArgument("Key", Key_ItemProp, typeof(string), StringUtils.RemoveLeadingString(Key.Get(context), "\\"), Key.Direction.ToString(), true));
			this.AddLinkedOjbect("Key", Key_Item.Get(context));
			objArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
            // Values is added after Result; argument order here follows the list as built.
            objArgs.Add(new ScriptArgument("Values", typeof(IEnumerable<object>), context, Values));
            this.ExecuteDebug(objArgs);
        }
    }
}

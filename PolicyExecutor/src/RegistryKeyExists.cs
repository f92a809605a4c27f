/*
 * Defines a workflow activity that takes a base key and a key path, binds a string Conditional
 * output and the int Result, and passes them to ExecuteDebug. BaseKey is enforced through the
 * RequiredArgument attribute and Key through its designer text. The key path is stripped of a
 * leading backslash before packing.
 */
using System.Collections.Generic;
using System.Activities;


namespace PolicyExecutor
{
    public sealed class RegistryKeyExists : ScriptActivity
    {
        public RegistryKeyExists()
        {
            this.DisplayName = "Registry Key Exists";
        }
        /// <summary>
        /// RequiredArgument makes workflow validation reject an unbound BaseKey, so BaseKey needs
        /// no _DisplayArg property or ValidateRequiredString call.
        /// </summary>
        [RequiredArgument]
        public InArgument<string> BaseKey { get; set; }
        public InArgument<string> Key { get; set; }
        public string Key_DisplayArg { get; set; }
        public InArgument<object> Key_Item { get; set; }
        public string Key_ItemProp { get; set; }
        public OutArgument<string> Conditional { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Key", Key_DisplayArg); //Required Argument
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> ExecuteParams = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            //Add arguments
            //Require params
            ExecuteParams.Add(new ScriptArgument("BaseKey", typeof(string), BaseKey.Get(context), this.BaseKey.Direction.ToString(), true));
            //Direction is in
            //The StringUtil is for when this is used in SysAdmin Tasks which use wizards to configure task and all fields are saved with leading '\' 
            ExecuteParams.Add(new ScriptArgument("Key", Key_ItemProp, typeof(string), StringUtils.RemoveLeadingString(Key.Get(context), "\\"), this.Key.Direction.ToString(), true));
            // The Key value above goes through RemoveLeadingString first: \Software\App becomes
            // Software\App, and a lone \ becomes an empty string.
            base.AddLinkedOjbect("Key", this.Key_Item.Get(context)); 

            ExecuteParams.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
            ExecuteParams.Add(new ScriptArgument("Conditional", typeof(string), context, Conditional));
            base.ExecuteDebug(ExecuteParams);
        }
    }
}

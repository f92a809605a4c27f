/*
 * Deletes a registry key by passing a base hive name and a key path to the shared script runner.
 * BaseKey must be one of the five listed hive names and is passed as a plain value. Key may be
 * linked to an item property and is validated from its display text before the run.
 */
using System.Collections.Generic;
using System.Activities;
namespace PolicyExecutor
{
    /// <summary>
    /// Base key for the following registry values:
    /// 
    /// HKEY_CLASSES_ROOT = ClassesRoot
    /// HKEY_LOCAL_MACHINE = LocalMachine
    /// HKEY_USERS = Users
    /// HKEY_CURRENT_CONFIG = CurrentConfig
    /// HKEY_CURRENT_USER = CurrentUser
    /// 
    /// </summary>
    [DefaultTemplate("DeleteRegistryKey")]
    public sealed class DeleteRegistryKey : ScriptActivity
    {
        public DeleteRegistryKey()
        {
            this.DisplayName = "Delete Registry Key";
        }

        /// <summary>
        /// The choices match the hive table above. RequiredArgument makes the workflow runtime
        /// reject the activity when no value is bound.
        /// </summary>
        [RequiredArgument]
        [DefaultName("Base Key")]
        [Options("ClassesRoot, CurrentConfig,CurrentUser, LocalMachine, Users")]
        public InArgument<string> BaseKey { get; set; }

        [DefaultName("Key")]
        public InArgument<string> Key { get; set; }
        public string Key_DisplayArg
        {
            get;
            set;
        }

        [IsPropertyRefer]
        public InArgument<object> Key_Item
        {
            get;
            set;
        }

        public string Key_ItemProp
        {
            get;
            set;
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            ValidateRequiredString(metadata, "Key", Key_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> scriptArguments = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            scriptArguments.Add(new ScriptArgument("BaseKey", typeof(string), this.BaseKey.Get(context), this.BaseKey.Direction.ToString(), true));
            // A leading backslash is stripped so the path is relative to the base key:
            // "\Software\Foo" arrives as "Software\Foo".
            scriptArguments.Add(new ScriptArgument("Key", this.Key_ItemProp, typeof(string), StringUtils.RemoveLeadingString(this.Key.Get(context), "\\"), this.Key.Direction.ToString(), true));
            // The linked object is registered under the argument's own name, "Key".
            this.AddLinkedOjbect("Key", this.Key_Item.Get(context));
            scriptArguments.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            this.ExecuteDebug(scriptArguments);

        }
    }
}

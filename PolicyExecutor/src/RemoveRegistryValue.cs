/*
 * Workflow activity that sends a base key, a key path and a property name to a script run. It
 * reports only the inherited Result. CacheMetadata requires Key and Property but not BaseKey.
 * Execute passes Key through StringUtils.RemoveLeadingString with a backslash before adding it.
 * Each input's linked object is registered right after its argument, and the list then goes to
 * ExecuteDebug.
 */
using System.Activities;

namespace PolicyExecutor
{
    public sealed class RemoveRegistryValue : ScriptActivity
    {
        public RemoveRegistryValue()
        {
            DisplayName = "Remove Registry Value";
        }

        public InArgument<string> BaseKey { get; set; }
        public string BaseKey_DisplayArg { get; set; }
        public InArgument<object> BaseKey_Item { get; set; }
        public string BaseKey_ItemProp { get; set; }
        public InArgument<string> Key { get; set; }
        public string Key_DisplayArg { get; set; }
        public InArgument<object> Key_Item { get; set; }
        public string Key_ItemProp { get; set; }
        public InArgument<string> Property { get; set; }
        public string Property_DisplayArg { get; set; }
        public InArgument<object> Property_Item { get; set; }
        public string Property_ItemProp { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            ValidateRequiredString(metadata, "Key", Key_DisplayArg);
            // BaseKey is not checked here, so it may be left empty at design time.
            ValidateRequiredString(metadata, "Property", Property_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            var scriptArgs = new System.Collections.Generic.List<ScriptArgument>();

            // Cleared first so entries from a previous execution are not sent again.
            m_dicRunParameters.Clear();

            scriptArgs.Add(new ScriptArgument("BaseKey", BaseKey_ItemProp, typeof(string), BaseKey.Get(context), BaseKey.Direction.ToString(), true));
            AddLinkedOjbect("BaseKey", BaseKey_Item.Get(context));
            // Key is passed through StringUtils.RemoveLeadingString with a backslash before it
            // goes into the argument. The CacheMetadata check sees only the display text, not this
            // processed value.
            scriptArgs.Add(new ScriptArgument("Key", Key_ItemProp, typeof(string), StringUtils.RemoveLeadingString(Key.Get(context), @"\"), Key.Direction.ToString(), true));
            AddLinkedOjbect("Key", Key_Item.Get(context));
            scriptArgs.Add(new ScriptArgument("Property", Property_ItemProp, typeof(string), Property.Get(context), Property.Direction.ToString(), true));
            AddLinkedOjbect("Property", Property_Item.Get(context));
            // Result is the only output and is inherited from the base type.
            scriptArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(scriptArgs);
        }
    }
}

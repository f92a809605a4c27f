/*
 * Takes a base key, a key path and a property name, and returns a Conditional string plus Result
 * via ExecuteDebug. BaseKey is enforced by the RequiredArgument attribute, while Key and Property
 * are checked through their _DisplayArg strings in CacheMetadata. Execute clears
 * m_dicRunParameters and passes the key through StringUtils.RemoveLeadingString. It registers
 * linked items for Key and Property, and adds Result before Conditional.
 */
using System;
using System.Collections.Generic;
using System.Activities;
using Microsoft.VisualBasic.Activities;

namespace PolicyExecutor
{
    public sealed class RegistryValueExists : ScriptActivity
    {
        /// <summary>
        /// Workflow validation reports an error if this argument is left unbound. It has no
        /// _DisplayArg, _Item or _ItemProp companions.
        /// </summary>
        [RequiredArgument]
        public InArgument<string> BaseKey { get; set; }

        public InArgument<string> Key { get; set; }
        public string Key_DisplayArg { get; set; }
        public InArgument<object> Key_Item { get; set; }
        public string Key_ItemProp { get; set; }
        

        public InArgument<string> Property { get; set; }
        public string Property_DisplayArg { get; set; }
        public InArgument<object> Property_Item { get; set; }
        public string Property_ItemProp { get; set; }

        public OutArgument<string> Conditional { get; set;}


        public RegistryValueExists()
            : base()
        {
            DisplayName = "Registry Value Exists";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Key", Key_DisplayArg);
            // The label "Property Name" differs from the entry name "Property" used in Execute.
            ValidateRequiredString(metadata, "Property Name", Property_DisplayArg);
        }
    
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lst = new List<ScriptArgument>();

            m_dicRunParameters.Clear();
            // BaseKey is passed with no strItemProp and no linked item.
            lst.Add(new ScriptArgument(
                Name: "BaseKey",
                Type: typeof(System.String),
                value: BaseKey.Get(context),
                Direction: BaseKey.Direction.ToString(),
                isInArgument: true));        

            // The C# literal "\\" is a single backslash, and that string is handed to
            // RemoveLeadingString along with the key. The entry carries the returned text, not the
            // raw value.
            lst.Add(new ScriptArgument(
                Name: "Key",
                strItemProp: Key_ItemProp,
                Type: typeof(System.String),
                value: StringUtils.RemoveLeadingString(Key.Get(context), "\\"),
                Direction: Key.Direction.ToString(),
                isInArgument: true));        

            AddLinkedOjbect("Key",Key_Item.Get(context));            
            lst.Add(new ScriptArgument(
                Name: "Property",
                strItemProp: Property_ItemProp,
                Type: typeof(System.String),
                value: Property.Get(context),
                Direction: Property.Direction.ToString(),
                isInArgument: true));        

            AddLinkedOjbect("Property",Property_Item.Get(context));            
            lst.Add(new ScriptArgument(
                Name: "Result",
                Type: typeof(System.Int32),
                context: context,
                arg: this.Result,
                isInArgument: false));        

            lst.Add(new ScriptArgument(
                Name: "Conditional",
                Type: typeof(System.String),
                context: context,
                arg: Conditional,
                isInArgument: false));


            ExecuteDebug(
                execArgs: lst);
        }
    }
}

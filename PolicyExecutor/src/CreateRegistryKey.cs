/*
 * Defines a workflow activity that validates and passes registry-key settings to the script run by
 * the base ScriptActivity. Design-time validation always requires NewKey. PropertyName, Value and
 * PropType must be given together or not at all, and a MultiString type needs a comma in Value. At
 * run time, Execute clears m_dicRunParameters, adds one ScriptArgument per input plus a Result
 * binding, and registers each input's item object under the same name. It then hands the list to
 * ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using System.Activities;
using System.Management.Automation;
using System.Security.Principal;
using Microsoft.Win32;

namespace PolicyExecutor 
{
    public sealed class CreateRegistryKey : ScriptActivity
    {
        public CreateRegistryKey()
            : base()
        {
            DisplayName = "Create Registry Key";
        }
        
        [RequiredArgument]
        public InArgument<string> BaseKey { get; set; }
                
        public InArgument<string> NewKey { get; set; }

        public string NewKey_DisplayArg { get; set; }

        public InArgument<object> NewKey_Item { get; set; }

        public string NewKey_ItemProp { get; set; }
        
        public InArgument<string> PropertyName { get; set; }

        public string PropertyName_DisplayArg { get; set; }

        public InArgument<object> PropertyName_Item { get; set; }

        public string PropertyName_ItemProp { get; set; }


        public InArgument<string> PropType { get; set; }
        
        public InArgument<string> Value { get; set; }

        public string Value_DisplayArg { get; set; }

        public InArgument<object> Value_Item { get; set; }

        public string Value_ItemProp { get; set; }


        /// <summary>
        /// Each optional input sets one bit, so the three checks below read a single mask instead
        /// of repeating the null tests.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "NewKey", NewKey_DisplayArg);

            int iOptParamSet = 0; // 1 bit = Value Set, 2 bit = PropertyName Set, 4 bit = Type Set compare to 7 for complete.
            // The bit is cleared only for null or empty display text, because both tests must
            // hold; whitespace-only text still sets it.
            iOptParamSet |= String.IsNullOrEmpty(Value_DisplayArg) && String.IsNullOrWhiteSpace(Value_DisplayArg) ? 0 : 1;
            iOptParamSet |= String.IsNullOrEmpty(PropertyName_DisplayArg) && String.IsNullOrWhiteSpace(PropertyName_DisplayArg) ? 0 : 2;
            iOptParamSet |= (this.PropType == null || this.PropType.Expression == null) ? 0 : 4;


            // Nothing entered gives 0 and passes, and all three give 7 and pass. Only PropertyName
            // and Value give 2|1 = 3, which fails here.
            if (iOptParamSet != 0 && iOptParamSet < 7) 
            {
                metadata.AddValidationError("If a property is being added then the Property Name, Value, and Type must all be entered");

            }

            if (0 < (iOptParamSet & 4)) 
            {                 
                // Testing bit 1 first keeps Contains from running when Value_DisplayArg is null or
                // empty. For example, "a,b" passes while "a" fails.
                if ((iOptParamSet & 1) == 0 || !this.Value_DisplayArg.Contains(",")) 
                {                     
                    // The comparison uses the text of the PropType expression, so it matches only
                    // when that text is exactly MultiString.
                    if ("MultiString".Equals(this.PropType.Expression.ToString()))
                    {                        
                        metadata.AddValidationError("Please enter a comma delimited string in the Value field");
                    }
                }
            }
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lArgs = new List<ScriptArgument>();
            
            m_dicRunParameters.Clear();
            
            // BaseKey is the only input passed without an item property or a linked object, and
            // its final flag is false where the other inputs pass true.
            lArgs.Add(new ScriptArgument("BaseKey", typeof(string), this.BaseKey.Get(context), this.BaseKey.Direction.ToString(), false));
            
            // The key sent to the script is what StringUtils.RemoveLeadingString returns for
            // NewKey and a backslash, not the raw argument value.
            lArgs.Add(new ScriptArgument("NewKey", NewKey_ItemProp, typeof(string), StringUtils.RemoveLeadingString(this.NewKey.Get(context),"\\"), this.NewKey.Direction.ToString(), true));
            AddLinkedOjbect("NewKey", NewKey_Item.Get(context));

            lArgs.Add(new ScriptArgument("PropertyName", PropertyName_ItemProp, typeof(string), this.PropertyName.Get(context), this.PropertyName.Direction.ToString(), true));
            AddLinkedOjbect("PropertyName", PropertyName_Item.Get(context));

            lArgs.Add(new ScriptArgument("PropType", typeof(string), this.PropType.Get(context), this.PropType.Direction.ToString(), true));

            lArgs.Add(new ScriptArgument("Value", Value_ItemProp, typeof(string), this.Value.Get(context), this.Value.Direction.ToString(), true));
            AddLinkedOjbect("Value", Value_Item.Get(context));

            // Result is bound through the context to the inherited Result argument rather than
            // given a value.
            lArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            ExecuteDebug(lArgs);
        }
    }
}

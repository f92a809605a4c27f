/*
 * Activity that sends a string and a separator to the inherited ExecuteDebug; both are required at
 * design time, and each may be linked to an item object. It receives back an object collection
 * bound to Tokens and an int Result.
 */
using System.Activities;
using System.Collections.Generic;
namespace PolicyExecutor
{
    public sealed class SplitString : ScriptActivity
    {
        public InArgument<string> StringToSplit { get; set; }
        public string StringToSplit_DisplayArg { get; set; }
        public InArgument<object> StringToSplit_Item { get; set; }
        public string StringToSplit_ItemProp { get; set; }

        public InArgument<string> Separator { get; set; }
        public string Separator_DisplayArg { get; set; }
        public InArgument<object> Separator_Item { get; set; }
        public string Separator_ItemProp { get; set; }

        public OutArgument<IEnumerable<object>> Tokens { get; set; }

        public SplitString()
        {
            this.DisplayName = "Split String";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "StringToSplit", StringToSplit_DisplayArg);
            // The separator travels as a string, not a char, so a multi-character separator
            // reaches the script unchanged.
            ValidateRequiredString(metadata, "Separator", Separator_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            #region Context Data
            //Build the script arguments.
            List<ScriptArgument> drivers = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            // The item property name and the linked item are both keyed "StringToSplit", matching
            // the argument name.
            drivers.Add(new ScriptArgument("StringToSplit", StringToSplit_ItemProp, typeof(string), StringToSplit.Get(context), StringToSplit.Direction.ToString(), true));
            AddLinkedOjbect("StringToSplit", StringToSplit_Item.Get(context));

            drivers.Add(new ScriptArgument("Separator", Separator_ItemProp, typeof(string), Separator.Get(context), Separator.Direction.ToString(), true));
            AddLinkedOjbect("Separator", Separator_Item.Get(context));
            drivers.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));
            // Tokens is typed IEnumerable<object> in both places, so consumers receive plain
            // objects and must cast each token.
            drivers.Add(new ScriptArgument("Tokens", typeof(IEnumerable<object>), context, Tokens, false));
            #endregion
            this.ExecuteDebug(drivers);

        }

    }
}

/*
 * Defines a workflow activity that sends a base key, a key path and search text to the
 * ScriptActivity base, with a Keys collection coming back as output. CacheMetadata checks Key and
 * SearchText but not BaseKey. Execute passes the Key value through StringUtils.RemoveLeadingString
 * with a backslash before storing it. It then registers a linked item for each of the three
 * inputs, adds Keys and Result as outputs and calls ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{

    #region "Activity"

    public sealed class SearchRegistryKey : ScriptActivity
    {

        public SearchRegistryKey()
        {
            this.DisplayName = "Search Registry Key";
        }


        #region "Arguments"

        public InArgument<System.String> BaseKey { get; set; }

        public String BaseKey_DisplayArg { get; set; }

        public InArgument<System.Object> BaseKey_Item { get; set; }

        public String BaseKey_ItemProp { get; set; }

        public InArgument<System.String> Key { get; set; }

        public String Key_DisplayArg { get; set; }

        public InArgument<System.Object> Key_Item { get; set; }

        public String Key_ItemProp { get; set; }

        public InArgument<System.String> SearchText { get; set; }

        public String SearchText_DisplayArg { get; set; }
        
        public String SearchText_ItemProp { get; set; }

        public InArgument<System.Object> SearchText_Item { get; set; }


        /// <summary>
        /// Output collection bound through its ScriptArgument; outputs have no linked item or
        /// display text.
        /// </summary>
        public OutArgument<System.Collections.Generic.IEnumerable<System.Object>> Keys { get; set; }

        #endregion

        #region "Methods"

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            ValidateRequiredString(metadata, "Key", Key_DisplayArg);
            ValidateRequiredString(metadata, "SearchText", SearchText_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {

            System.Collections.Generic.List<ScriptArgument> ScriptlArguements = new System.Collections.Generic.List<ScriptArgument>();
            // Cleared first so this run starts without parameters left by an earlier execution of
            // the same instance.
            this.m_dicRunParameters.Clear();


            ScriptlArguements.Add(new ScriptArgument("BaseKey", this.BaseKey_ItemProp, typeof(System.String),  this.BaseKey.Get(context), this.BaseKey.Direction.ToString(), true));
            AddLinkedOjbect("BaseKey", this.BaseKey_Item.Get(context));
            // Key is the only value changed before it goes out. It is passed through
            // RemoveLeadingString with a single backslash, so what the script receives can differ
            // from what the workflow bound.
            ScriptlArguements.Add(new ScriptArgument("Key", this.Key_ItemProp, typeof(System.String), StringUtils.RemoveLeadingString(this.Key.Get(context), @"\"),  this.Key.Direction.ToString(), true));
            AddLinkedOjbect("Key", this.Key_Item.Get(context));
            ScriptlArguements.Add(new ScriptArgument("SearchText", this.SearchText_ItemProp, typeof(System.String),  this.SearchText.Get(context), this.SearchText.Direction.ToString(), true));
            AddLinkedOjbect("SearchText", this.SearchText_Item.Get(context));

            ScriptlArguements.Add(new ScriptArgument("Keys", typeof(System.Collections.Generic.IEnumerable<System.Object>),  context, this.Keys, false));
            ScriptlArguements.Add(new ScriptArgument("Result", typeof(System.Int32),  context, this.Result, false));

            this.ExecuteDebug(ScriptlArguements);

        }

        #endregion
    }

    #endregion


}

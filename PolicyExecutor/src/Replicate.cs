/*
 * Defines a workflow activity with a DSA list, a naming context, a source DC and a DSA type as
 * inputs, and an IEnumerable<Object> ReplicationResults output besides the int Result. DSAType
 * defaults to the literal All, and CacheMetadata makes DSAList required only when DSAType is a
 * literal Site or DC. Execute packs every input, including empty ones, in a fixed order and calls
 * ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    public sealed class Replicate : ScriptActivity
    {
        public Replicate()
        {
            this.DisplayName = "Replicate";
            // Assigning a string creates a literal InArgument, which is the form the check in
            // CacheMetadata can read. With All as the default, DSAList stays optional until the
            // type is changed.
            DSAType = "All";
        }
        public InArgument<string> DSAList { get; set; }
        public string DSAList_DisplayArg { get; set; }
        public InArgument<object> DSAList_Item { get; set; }
        public string DSAList_ItemProp { get; set; }
        public InArgument<string> NamingContext { get; set; }
        public string NamingContext_DisplayArg { get; set; }
        public InArgument<object> NamingContext_Item { get; set; }
        public string NamingContext_ItemProp { get; set; }
        public InArgument<string> SrcDC { get; set; }
        public string SrcDC_DisplayArg { get; set; }
        public InArgument<object> SrcDC_Item { get; set; }
        public string SrcDC_ItemProp { get; set; }
        [RequiredArgument]
        public InArgument<string> DSAType { get; set; }
        public OutArgument<IEnumerable<Object>> ReplicationResults { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // Reads the literal text typed into the designer. The check depends on DSAType being a
            // Literal<string> expression and is skipped otherwise.
            System.Activities.Expressions.Literal<string> dsaTypeLiteral = this.DSAType == null ? null : this.DSAType.Expression as System.Activities.Expressions.Literal<string>;
            // String.Compare is case-sensitive here. Site or DC triggers the DSAList requirement,
            // while site, All or any other text does not.
            if (dsaTypeLiteral != null && (String.Compare("Site", dsaTypeLiteral.Value) == 0 || String.Compare("DC", dsaTypeLiteral.Value) == 0))
            {
                ValidateRequiredString(metadata, "DSAList", DSAList_DisplayArg); //Required Argument
            }
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> ExecuteParams = new List<ScriptArgument>();
            m_dicRunParameters.Clear();


            // DSAList, NamingContext and SrcDC are always packed with true as the final flag, even
            // when the conditional check allowed DSAList to stay empty.
            ExecuteParams.Add(new ScriptArgument("DSAList", this.DSAList_ItemProp, typeof(string), this.DSAList.Get(context), this.DSAList.Direction.ToString(), true));
            base.AddLinkedOjbect("DSAList", this.DSAList_Item.Get(context));
            ExecuteParams.Add(new ScriptArgument("NamingContext", this.NamingContext_ItemProp, typeof(string), this.NamingContext.Get(context), this.NamingContext.Direction.ToString(), true));
            base.AddLinkedOjbect("NamingContext", this.NamingContext_Item.Get(context));
            ExecuteParams.Add(new ScriptArgument("SrcDC", this.SrcDC_ItemProp, typeof(string), this.SrcDC.Get(context), this.SrcDC.Direction.ToString(), true));
            base.AddLinkedOjbect("SrcDC", this.SrcDC_Item.Get(context));
            ExecuteParams.Add(new ScriptArgument("DSAType", typeof(string), DSAType.Get(context), this.DSAType.Direction.ToString(), true));
            // ReplicationResults is bound with typeof(IEnumerable<Object>), the only output in
            // these activities that is not a single value.
            ExecuteParams.Add(new ScriptArgument("ReplicationResults", typeof(IEnumerable<Object>), context, this.ReplicationResults));
            ExecuteParams.Add(new ScriptArgument("Result", typeof(int), context, this.Result));

            base.ExecuteDebug(ExecuteParams);
        }

    }
}

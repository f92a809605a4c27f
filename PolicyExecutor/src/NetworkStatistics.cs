/*
 * Network statistics step that converts its workflow arguments into ScriptArguments and passes
 * them to the base class's ExecuteDebug, which wraps them in a ScriptObject and has
 * InteractiveProxy run the matching script. At design time CacheMetadata asks for Filter display
 * text unless FilterType is the literal "All". At run time Execute clears the shared run-parameter
 * dictionary, links the Filter lookup item, and then sends Filter, FilterType, NetworkObjects and
 * Result.
 */
using System;
using System.Activities;
using System.Activities.Expressions;
using System.Collections.Generic;
using System.Activities.Statements;
using System.Windows.Markup;
using System.Diagnostics.CodeAnalysis;
using System.CodeDom;
using System.ComponentModel;
using PolicyExecutor;

namespace PolicyExecutor
{
    /// <summary>
    /// Lists network statistics, either all or filtered by a FilterType and Filter value.
    /// </summary>
    public sealed class NetworkStatistics : ScriptActivity
    {
        public NetworkStatistics()
        {
            this.DisplayName = "Network Statistics";
            // Defaults to "All", under which Filter is not required.
            FilterType = "All";
        }

        public InArgument<string> Filter { get; set; }
        public string Filter_DisplayArg { get; set; }
        public InArgument<object> Filter_Item { get; set; } //For Look up Item Types
        public string Filter_ItemProp { get; set; }
        
        [RequiredArgument]
        public InArgument<string> FilterType { get; set; }
        
        public OutArgument<IEnumerable<object>> NetworkObjects { get; set; }
        
       
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Checks Filter only when FilterType is a string literal; a bound expression is not
            // evaluated during validation.
            Literal<string> filterTypeLiteral = this.FilterType == null ? null : this.FilterType.Expression as Literal<string>;
            // The comparison is case-sensitive, so a literal "all" still requires a Filter value.
            if (filterTypeLiteral != null && string.Compare("All", filterTypeLiteral.Value) != 0)
            {
                ValidateRequiredString(metadata, "Filter", this.Filter_DisplayArg);
            }
        }

        protected override void Execute(NativeActivityContext context)
        {

            List<ScriptArgument> args = new List<ScriptArgument>();

            // Without this, a second run would fail, because AddLinkedOjbect uses Dictionary.Add
            // and a leftover "Filter" key makes it throw.
            m_dicRunParameters.Clear();
            args.Add(new ScriptArgument("Filter", this.Filter_ItemProp, typeof(string), Filter.Get(context), this.Filter.Direction.ToString(), true));
            // A null lookup item is skipped, so the dictionary stays empty for plain text filters.
            AddLinkedOjbect("Filter", this.Filter_Item.Get(context));
            args.Add(new ScriptArgument("FilterType", typeof(string), FilterType.Get(context), this.FilterType.Direction.ToString(), true));
            // Output arguments take the context and the OutArgument itself instead of a value.
            args.Add(new ScriptArgument("NetworkObjects", typeof(IEnumerable<object>), context, this.NetworkObjects));
            args.Add(new ScriptArgument("Result", typeof(Int32), context, this.Result));

            ExecuteDebug(args);

        }
    }
}

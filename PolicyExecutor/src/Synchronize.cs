/*
 * A workflow activity that takes two linked string inputs, a server-scope string and two booleans.
 * At design time it requires NamingContext only when AllNCs is a literal false. At run time it
 * packs these values, an enumerable SyncResults output and the integer Result into script
 * arguments for ExecuteDebug.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Data.SqlClient;
using System.Activities;
using System.Web.Services;
using System.Runtime.Remoting;
using System.Diagnostics;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PolicyExecutor
{
    public sealed class Synchronize: ScriptActivity
    {
        public InArgument<string> DC { get; set; }
        public String DC_DisplayArg { get; set; }
        public InArgument<object> DC_Item { get; set; }
        public String DC_ItemProp { get; set; }
        public InArgument<string> NamingContext { get; set; }
        public String NamingContext_DisplayArg { get; set; }
        public InArgument<object> NamingContext_Item { get; set; }
        public String NamingContext_ItemProp { get; set; }
        /// <summary>
        /// RequiredArgument makes workflow validation report an error if these arguments are left
        /// unbound. The constructor gives all three a default, with SyncServers starting as
        /// ThisSite.
        /// </summary>
        [RequiredArgument]
        public InArgument<string> SyncServers { get; set; }
        [RequiredArgument]
        public InArgument<bool> AllNCs { get; set; }
        [RequiredArgument]
        public InArgument<bool> AbortSync { get; set; }

        public OutArgument<IEnumerable<object>> SyncResults { get; set; }

        public Synchronize()
        {
            DisplayName = "Synchronize";
            AllNCs = false;
            AbortSync = false;
            SyncServers = "ThisSite";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        { 
            base.CacheMetadata(metadata);
            // AllNCs is inspected at design time. A missing or non-literal expression counts as
            // true, so NamingContext is required only when AllNCs is a Literal<bool> holding
            // false, as with the constructor default.
            System.Activities.Activity<bool> allnc = this.AllNCs.Expression;
            System.Activities.Expressions.Literal<bool> allncLiteral = allnc as System.Activities.Expressions.Literal<bool>;
            bool bAllNCs = allncLiteral == null || allncLiteral.Value;

            if (bAllNCs == false)
            { 
                base.ValidateRequiredString(metadata, "NamingContext", this.NamingContext_DisplayArg);
            }       

        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lstScriptArgs = new List<ScriptArgument>();
            // Clearing the inherited run-parameter dictionary removes entries from an earlier
            // execution.
            m_dicRunParameters.Clear();

            // DC and NamingContext each carry their item property name and register their item
            // object as a linked object. Both pass true as the last flag, even though
            // NamingContext is validated only when AllNCs is false.
            lstScriptArgs.Add(new ScriptArgument("DC", DC_ItemProp, typeof(string), this.DC.Get(context), this.DC.Direction.ToString(),true));

            base.AddLinkedOjbect("DC", DC_Item.Get(context));
            lstScriptArgs.Add(new ScriptArgument("NamingContext", NamingContext_ItemProp, typeof(string), NamingContext.Get(context), NamingContext.Direction.ToString(),true));

            base.AddLinkedOjbect("NamingContext", NamingContext_Item.Get(context));
            // The two booleans and SyncServers use the overload without an item property, and none
            // of them registers a linked object.
            lstScriptArgs.Add(new ScriptArgument("AllNCs",  typeof(string), AllNCs.Get(context), AllNCs.Direction.ToString(),true));

            lstScriptArgs.Add(new ScriptArgument("AbortSync",  typeof(string), AbortSync.Get(context), AbortSync.Direction.ToString(),true));

            lstScriptArgs.Add(new ScriptArgument("SyncServers",  typeof(string),SyncServers.Get(context), SyncServers.Direction.ToString(),true));


            // SyncResults is bound to the context ahead of Result.
            lstScriptArgs.Add(new ScriptArgument("SyncResults", typeof(IEnumerable<object>), context, SyncResults, false));
            
            lstScriptArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(lstScriptArgs);
        }
    }
}

/*
 * A workflow activity that takes three string inputs, each with an optional linked item and item
 * property. At design time it checks that the domain and common name are supplied and runs a
 * domain-name check. At run time it turns the values, plus AssemblyName and the integer Result
 * output, into an ordered list of script arguments and hands that list to ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Data.SqlClient;
using System.Activities;
using System.Web.Services;
using System.Runtime.Remoting;
using System.Reflection;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PolicyExecutor
{
    public sealed class DisableADUser: ScriptActivity
    {
        public DisableADUser()
        {
            DisplayName = "Disable AD User";
        }

        /// <summary>
        /// Each input comes as a group of four: the bound value, a _DisplayArg text used by
        /// design-time validation, a _Item object registered as a linked object at run time, and an
        /// _ItemProp property name stored in the script argument.
        /// </summary>
        public InArgument<string> CommonName { get; set; }
        public String CommonName_DisplayArg { get; set; }
        public InArgument<object> CommonName_Item { get; set; }
        public String CommonName_ItemProp { get; set; }
        public InArgument<string> Domain { get; set; }
        public String Domain_DisplayArg { get; set; }
        public InArgument<object> Domain_Item { get; set; }
        public String Domain_ItemProp { get; set; }
        public InArgument<string> OrgUnit { get; set; }
        public String OrgUnit_DisplayArg { get; set; }
        public InArgument<object> OrgUnit_Item { get; set; }
        public String OrgUnit_ItemProp { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Domain is checked twice, once as a required string through its display text and
            // again by ActiveDirectoryUtil against the bound argument. OrgUnit gets no check at
            // all.
            base.ValidateRequiredString(metadata, "Domain", this.Domain_DisplayArg);
            ActiveDirectoryUtil.ValidateDomainNameArgument(metadata, Domain, DisplayName);
                        
            base.ValidateRequiredString(metadata, "CommonName", this.CommonName_DisplayArg);

        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lstScriptArgs = new List<ScriptArgument>();
            // The inherited run-parameter dictionary is emptied first so that entries from an
            // earlier execution of this activity are not carried into this one.
            m_dicRunParameters.Clear();

            // The trailing flag is true for CommonName and Domain and false for OrgUnit, matching
            // which inputs CacheMetadata validates. Each value's item object is registered under
            // the same name right after it.
            lstScriptArgs.Add(new ScriptArgument("CommonName", CommonName_ItemProp, typeof(string), CommonName.Get(context), CommonName.Direction.ToString(), true));
            base.AddLinkedOjbect("CommonName", CommonName_Item.Get(context));
            // Only Domain passes through CleanDNSpaces before being stored, so the argument holds
            // the cleaned text rather than the raw input.
            lstScriptArgs.Add(new ScriptArgument("Domain", Domain_ItemProp, typeof(string), ActiveDirectoryUtil.CleanDNSpaces(Domain.Get(context)), Domain.Direction.ToString(), true));
            base.AddLinkedOjbect("Domain", Domain_Item.Get(context));
            lstScriptArgs.Add(new ScriptArgument("OrgUnit", OrgUnit_ItemProp, typeof(string), OrgUnit.Get(context), OrgUnit.Direction.ToString(), false));
            base.AddLinkedOjbect("OrgUnit", OrgUnit_Item.Get(context));


            // AssemblyName uses the overload with two trailing flags, and Result is bound to the
            // context as an int output. The order of this list is the order ExecuteDebug receives.
            lstScriptArgs.Add(new ScriptArgument("AssemblyName", typeof(string), AssemblyName.Get(context), AssemblyName.Direction.ToString(), true, false));
            lstScriptArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            ExecuteDebug(lstScriptArgs);
        }
    }
}

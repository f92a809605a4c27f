/*
 * A workflow activity that takes a domain name with its linked item and property, plus four
 * boolean switches that all default to true. It validates the domain at design time. At run time
 * it builds script arguments for the domain, the switches, AssemblyName, the integer Result and an
 * enumerable ServerList output, then passes them to ExecuteDebug.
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
using System.Reflection;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PolicyExecutor
{
    public sealed class ListServersInDomainByOS: ScriptActivity
    {
        public InArgument<string> Domain { get; set; }
        public String Domain_DisplayArg { get; set; }
        public InArgument<object> Domain_Item { get; set; }
        public String Domain_ItemProp { get; set; }

        /// <summary>
        /// All four switches start as true in the constructor, so an activity left unchanged sends
        /// true for every one of them.
        /// </summary>
        public InArgument<bool> UseWin2k { get; set; }
        public InArgument<bool> UseWin2k3 { get; set; }
        public InArgument<bool> UseWin2k8{ get; set; }
        public InArgument<bool> UseWin2k12 { get; set; }

        /// <summary>
        /// Declared as IEnumerable&lt;object&gt; and registered with that same type in Execute, so
        /// both declarations must change together.
        /// </summary>
        public OutArgument<IEnumerable<object>> ServerList { get; set; }

        public ListServersInDomainByOS()
        {
            DisplayName = "List Servers In Domain by OS";
            // Assigning a bool directly works through InArgument<bool>'s implicit conversion to a
            // literal argument, which is how the constructor sets these defaults.
            UseWin2k = true;
            UseWin2k3 = true;
            UseWin2k8 = true;
            UseWin2k12 = true;
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Only Domain is validated. The switches need no check because the constructor already
            // gives them values.
            base.ValidateRequiredString(metadata, "Domain", this.Domain_DisplayArg);
            ActiveDirectoryUtil.ValidateDomainNameArgument(metadata, Domain, DisplayName);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lstScriptArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            // Domain is cleaned by CleanDNSpaces before being wrapped, and its item object is
            // registered as a linked object under the same name.
            lstScriptArgs.Add(new ScriptArgument("Domain", Domain_ItemProp, typeof(string), ActiveDirectoryUtil.CleanDNSpaces(Domain.Get(context)), Domain.Direction.ToString(), true));
            base.AddLinkedOjbect("Domain", this.Domain_Item.Get(context));
            // The trailing flag is true for UseWin2k and UseWin2k3 and false for UseWin2k8 and
            // UseWin2k12.
            lstScriptArgs.Add(new ScriptArgument("UseWin2k", typeof(bool), UseWin2k.Get(context), UseWin2k.Direction.ToString(), true));
            lstScriptArgs.Add(new ScriptArgument("UseWin2k3", typeof(bool), UseWin2k3.Get(context), UseWin2k3.Direction.ToString(), true));
            lstScriptArgs.Add(new ScriptArgument("UseWin2k8", typeof(bool), UseWin2k8.Get(context), UseWin2k8.Direction.ToString(), false));
            lstScriptArgs.Add(new ScriptArgument("UseWin2k12", typeof(bool), UseWin2k12.Get(context), UseWin2k8.Direction.ToString(), false));
            lstScriptArgs.Add(new ScriptArgument("AssemblyName", typeof(string), AssemblyName.Get(context), AssemblyName.Direction.ToString(), true, false));

            lstScriptArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            // ServerList follows Result as an output bound to the context.
            lstScriptArgs.Add(new ScriptArgument("ServerList", typeof(IEnumerable<object>), context, ServerList, false));



            ExecuteDebug(lstScriptArgs);
        }
    }
}

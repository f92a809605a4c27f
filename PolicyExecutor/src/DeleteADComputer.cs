/*
 * Sends a computer name and a domain to a script run, together with the inherited AssemblyName and
 * Result arguments, then calls ExecuteDebug. Design-time checks cover only the domain: its display
 * text must be present, and ActiveDirectoryUtil validates the Domain argument using the activity's
 * DisplayName. At run time the domain value also passes through ActiveDirectoryUtil.CleanDNSpaces,
 * while the computer name is passed as read.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using PolicyExecutor.ExecutionEngineEnums;
using PolicyExecutor.Utils;

namespace PolicyExecutor
{
    public sealed class DeleteADComputer : ScriptActivity
    {
        #region Arguments

        public InArgument<String> ComputerName { get; set; }
        public String ComputerName_DisplayArg { get; set; }
        public InArgument<object> ComputerName_Item { get; set; }
        public String ComputerName_ItemProp { get; set; }
        public InArgument<String> Domain { get; set; }
        public String Domain_DisplayArg { get; set; }
        public InArgument<object> Domain_Item { get; set; }
        public String Domain_ItemProp { get; set; }
        #endregion Arguments
        #region Constructor

        public DeleteADComputer()
        {
            DisplayName = "Delete AD Computer";
        }
        #endregion Constructor

        #region CacheMetaData

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // Only Domain is checked here; ComputerName_DisplayArg is not passed to any check.
            ValidateRequiredString(metadata, "Domain", Domain_DisplayArg);
            ActiveDirectoryUtil.ValidateDomainNameArgument(metadata, this.Domain,
                this.DisplayName);
        }

        #endregion CacheMetaData

        #region Execute

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> psArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();


            psArgs.Add(new ScriptArgument("ComputerName", ComputerName_ItemProp, typeof(String), ComputerName.Get(context), ComputerName.Direction.ToString(), true));
            AddLinkedOjbect("ComputerName", ComputerName_Item.Get(context));
            // The domain string goes through CleanDNSpaces before it is stored, so the script
            // receives the cleaned form rather than the raw input.
            psArgs.Add(new ScriptArgument("Domain", Domain_ItemProp, typeof(String), ActiveDirectoryUtil.CleanDNSpaces(Domain.Get(context)), Domain.Direction.ToString(), true));
            AddLinkedOjbect("Domain", Domain_Item.Get(context));
            // AssemblyName is not declared in this class and is read from the base. This overload
            // takes a trailing false flag that the item-based inputs above do not use.
            psArgs.Add(new ScriptArgument("AssemblyName", typeof(string), AssemblyName.Get(context), AssemblyName.Direction.ToString(), true, false));
            psArgs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            ExecuteDebug(psArgs);
        }

        #endregion Execute
    }
}

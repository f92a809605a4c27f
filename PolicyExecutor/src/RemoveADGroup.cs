/*
 * Workflow activity that passes a group's CommonName, its Domain and an optional OrgUnit to
 * ExecuteDebug, together with the inherited AssemblyName, and gets back Result. Each of the three
 * inputs may be a direct string or a property of a linked item. Domain is checked at design time
 * both as required text and through ActiveDirectoryUtil, and its runtime value goes through
 * ActiveDirectoryUtil.CleanDNSpaces before it is passed on.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using PolicyExecutor;

namespace PolicyExecutor
{
	public sealed class RemoveADGroup : ScriptActivity
	{

		public RemoveADGroup()
		{
			DisplayName = "Remove AD Group";
		}

		#region Arguments
		public InArgument<String> CommonName {get; set;}
		public String CommonName_DisplayArg {get; set;}
		public InArgument<Object> CommonName_Item {get; set;}
		public String CommonName_ItemProp {get; set;}
		public InArgument<String> Domain {get; set;}
		public String Domain_DisplayArg {get; set;}
		public InArgument<Object> Domain_Item {get; set;}
		public String Domain_ItemProp {get; set;}
		public InArgument<String> OrgUnit {get; set;}
		public String OrgUnit_DisplayArg {get; set;}
		public InArgument<Object> OrgUnit_Item {get; set;}
		public String OrgUnit_ItemProp {get; set;}
		#endregion

		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
			base.CacheMetadata(metadata);
			// Domain is checked first, then passed with the activity's DisplayName to the
			// domain-name validator. CommonName is required as well, but OrgUnit is not checked at
			// all.
			ValidateRequiredString(metadata, "Domain", this.Domain_DisplayArg);
			ActiveDirectoryUtil.ValidateDomainNameArgument(metadata, this.Domain, this.DisplayName);
			ValidateRequiredString(metadata, "CommonName", this.CommonName_DisplayArg);
		}

		protected override void Execute(NativeActivityContext context)
		{
			List<ScriptArgument> argList = new List<ScriptArgument>();
			m_dicRunParameters.Clear();
			argList.Add(new ScriptArgument("CommonName", this.CommonName_ItemProp, typeof(String), this.CommonName.Get(context), this.CommonName.Direction.ToString(), true));
			AddLinkedOjbect("CommonName", this.CommonName_Item.Get(context));
			argList.Add(new ScriptArgument("Domain", this.Domain_ItemProp, typeof(String), ActiveDirectoryUtil.CleanDNSpaces(this.Domain.Get(context)), this.Domain.Direction.ToString(), true));
			AddLinkedOjbect("Domain", this.Domain_Item.Get(context));
			// OrgUnit is the only input here passed with false as the last flag, where CommonName
			// and Domain pass true.
			argList.Add(new ScriptArgument("OrgUnit", this.OrgUnit_ItemProp, typeof(String), this.OrgUnit.Get(context), this.OrgUnit.Direction.ToString(), false));
			AddLinkedOjbect("OrgUnit", this.OrgUnit_Item.Get(context));
			argList.Add(new ScriptArgument("AssemblyName", typeof(String), AssemblyName.Get(context), AssemblyName.Direction.ToString(), true, false));
			argList.Add(new ScriptArgument("Result", typeof(int), context, base.Result, false));
			ExecuteDebug(argList);
		}
	}
}

/*
 * Workflow activity that sends a computer name and its network settings to ExecuteDebug and gets
 * back Result. The settings are an IP address, a mask, a gateway, DNS servers and a connection id.
 * Each input is a direct string or a property of a linked item; it is added as a ScriptArgument
 * and then passed to AddLinkedOjbect under the same name. The IP address travels under the name
 * "Ip" rather than its property name, both in the design-time check and in the script arguments.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using PolicyExecutor;

namespace PolicyExecutor
{
	public sealed class SetStaticIp : ScriptActivity
	{
		#region Arguments
		public InArgument<String> Computer {get; set;}
		public String Computer_DisplayArg {get; set;}
		public InArgument<Object> Computer_Item {get; set;}
		public String Computer_ItemProp {get; set;}
		public InArgument<String> IPAddress {get; set;}
		public String IPAddress_DisplayArg {get; set;}
		public InArgument<Object> IPAddress_Item {get; set;}
		public String IPAddress_ItemProp {get; set;}
		public InArgument<String> Mask {get; set;}
		public String Mask_DisplayArg {get; set;}
		public InArgument<Object> Mask_Item {get; set;}
		public String Mask_ItemProp {get; set;}
		public InArgument<String> Gateway {get; set;}
		public String Gateway_DisplayArg {get; set;}
		public InArgument<Object> Gateway_Item {get; set;}
		public String Gateway_ItemProp {get; set;}
		public InArgument<String> DNSServers {get; set;}
		public String DNSServers_DisplayArg {get; set;}
		public InArgument<Object> DNSServers_Item {get; set;}
		public String DNSServers_ItemProp {get; set;}
		public InArgument<String> NetConnectId {get; set;}
		public String NetConnectId_DisplayArg {get; set;}
		public InArgument<Object> NetConnectId_Item {get; set;}
		public String NetConnectId_ItemProp {get; set;}
		#endregion

		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
			base.CacheMetadata(metadata);
			// Five of the six inputs are checked here. NetConnectId is not, so a workflow may
			// leave it empty.
			ValidateRequiredString(metadata, "Computer", this.Computer_DisplayArg);
			ValidateRequiredString(metadata, "Ip", this.IPAddress_DisplayArg);
			ValidateRequiredString(metadata, "Mask", this.Mask_DisplayArg);
			ValidateRequiredString(metadata, "Gateway", this.Gateway_DisplayArg);
			ValidateRequiredString(metadata, "DNSServers", this.DNSServers_DisplayArg);
		}

		protected override void Execute(NativeActivityContext context)
		{
			List<ScriptArgument> argList = new List<ScriptArgument>();
			// Cleared on every run before arguments are collected, so parameters from an earlier
			// run of this instance are not reused.
			m_dicRunParameters.Clear();
			argList.Add(new ScriptArgument("Computer", this.Computer_ItemProp, typeof(String), this.Computer.Get(context), this.Computer.Direction.ToString(), true));
			AddLinkedOjbect("Computer", this.Computer_Item.Get(context));
			// The IPAddress property maps to the script argument "Ip". Renaming one side without
			// the other would make this argument and the "Ip" check in CacheMetadata refer to
			// different names.
			argList.Add(new ScriptArgument("Ip", this.IPAddress_ItemProp, typeof(String), this.IPAddress.Get(context), this.IPAddress.Direction.ToString(), true));
			AddLinkedOjbect("Ip", this.IPAddress_Item.Get(context));
			argList.Add(new ScriptArgument("Mask", this.Mask_ItemProp, typeof(String), this.Mask.Get(context), this.Mask.Direction.ToString(), true));
			AddLinkedOjbect("Mask", this.Mask_Item.Get(context));
			argList.Add(new ScriptArgument("Gateway", this.Gateway_ItemProp, typeof(String), this.Gateway.Get(context), this.Gateway.Direction.ToString(), true));
			AddLinkedOjbect("Gateway", this.Gateway_Item.Get(context));
			argList.Add(new ScriptArgument("DNSServers", this.DNSServers_ItemProp, typeof(String), this.DNSServers.Get(context), this.DNSServers.Direction.ToString(), true));
			AddLinkedOjbect("DNSServers", this.DNSServers_Item.Get(context));
			argList.Add(new ScriptArgument("NetConnectId", this.NetConnectId_ItemProp, typeof(String), this.NetConnectId.Get(context), this.NetConnectId.Direction.ToString(), true));
			AddLinkedOjbect("NetConnectId", this.NetConnectId_Item.Get(context));
			// Result is the only output and is added after all six inputs.
			argList.Add(new ScriptArgument("Result", typeof(int), context, base.Result, false));
			ExecuteDebug(argList);
		}
	}
}

/*
 * Workflow activity that passes a server name and a database name to a script, each as a direct
 * string or a property of a linked item, and reads back a text output, a list of mailbox objects
 * and a Result code. Unlike most activities here, it runs through Execute64bit with no runspace
 * type and XML output rather than through ExecuteDebug. The design-time check depends on which of
 * the two inputs has display text.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using PolicyExecutor;

namespace PolicyExecutor
{
	public sealed class DisconnectedMailboxes : ScriptActivity
	{

		public DisconnectedMailboxes()
		{
			DisplayName = "Disconnected Mailboxes";
		}

		#region Arguments
		public InArgument<String> ServerName {get; set;}
		public String ServerName_DisplayArg {get; set;}
		public InArgument<Object> ServerName_Item {get; set;}
		public String ServerName_ItemProp {get; set;}
		public InArgument<String> Database {get; set;}
		public String Database_DisplayArg {get; set;}
		public InArgument<Object> Database_Item {get; set;}
		public String Database_ItemProp {get; set;}
		public OutArgument<String> OutPut_64 {get; set;}
		public OutArgument<IEnumerable<Object>> DisconnectedMailboxesList {get; set;}
		#endregion

		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
			base.CacheMetadata(metadata);
			// Which input is checked depends on the other one. With no ServerName text, Database
			// is checked. With ServerName text but no Database text, ServerName is checked. With
			// both filled in, neither is checked.
			if (String.IsNullOrEmpty(ServerName_DisplayArg))
			{
				ValidateRequiredString(metadata, "Database", this.Database_DisplayArg);
			}
			else if (String.IsNullOrEmpty(Database_DisplayArg))
			{
				ValidateRequiredString(metadata, "ServerName", this.ServerName_DisplayArg);
			}
		}

		protected override void Execute(NativeActivityContext context)
		{
			List<ScriptArgument> argList = new List<ScriptArgument>();
			m_dicRunParameters.Clear();
			argList.Add(new ScriptArgument("ServerName", this.ServerName_ItemProp, typeof(String), this.ServerName.Get(context), this.ServerName.Direction.ToString(), true));
			AddLinkedOjbect("ServerName", this.ServerName_Item.Get(context));
			argList.Add(new ScriptArgument("Database", this.Database_ItemProp, typeof(String), this.Database.Get(context), this.Database.Direction.ToString(), true));
			AddLinkedOjbect("Database", this.Database_Item.Get(context));
			argList.Add(new ScriptArgument("OutPut_64", typeof(String), context, OutPut_64, false));
			argList.Add(new ScriptArgument("DisconnectedMailboxesList", typeof(IEnumerable<Object>), context, DisconnectedMailboxesList, false));
			argList.Add(new ScriptArgument("Result", typeof(int), context, base.Result, false));
			Execute64bit(argList, ExecutionEngineEnums.RunspaceType.rtNone, ScriptActivity.OutputType.Xml);
		}
	}
}

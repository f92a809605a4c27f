/*
 * Sends an Email address and its linked item into a script and binds three outputs: a string
 * OutPut_64, a MailboxPermissionList of objects and the int Result. Unlike most activities here,
 * it calls Execute64bit with no runspace type and XML output instead of ExecuteDebug, with no
 * process check around the call. CacheMetadata requires designer text for Email.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Cryptography.X509Certificates;
using PolicyExecutor.ExecutionEngineEnums;


namespace PolicyExecutor
{
    public sealed class MailboxPermissions : ScriptActivity
    {
        #region Arguments
		
		public InArgument<String> Email { get; set; }
		
		public String Email_DisplayArg { get; set; }
		
		public InArgument<object> Email_Item { get; set; }
		public String Email_ItemProp { get; set; }
		public OutArgument<String> OutPut_64 { get; set; }
		/// <summary>
		/// Declared as IEnumerable&lt;object&gt; and registered with that same type, so it can
		/// carry any number of returned entries.
		/// </summary>
		public OutArgument<IEnumerable<object>> MailboxPermissionList { get; set; }
		#endregion Arguments
		
		#region Constructor
		
		public MailboxPermissions()
		 {
		     DisplayName = "Mailbox Permissions";
		 }
		
		#endregion Constructor
		
		#region CacheMetaData
		
		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
		     base.CacheMetadata(metadata);
		
		
		    ValidateRequiredString(metadata, "Email",          Email_DisplayArg);
		    
		}
		
		#endregion CacheMetaData
		#region Execute
		
		protected override void Execute(NativeActivityContext context)
		 {
		     List<ScriptArgument> psArgs = new List<ScriptArgument>();
		     m_dicRunParameters.Clear();
		                                    
		     
		    psArgs.Add(new ScriptArgument("Email", Email_ItemProp, typeof(String), Email.Get(context), Email.Direction.ToString(), true));
		    AddLinkedOjbect("Email", Email_Item.Get(context));
		    psArgs.Add(new ScriptArgument("OutPut_64", typeof(System.String), context, OutPut_64, false));
		    psArgs.Add(new ScriptArgument("MailboxPermissionList", typeof(IEnumerable<object>), context, MailboxPermissionList, false));
		    psArgs.Add(new ScriptArgument("Result", typeof(System.Int32), context, Result, false));
		    Execute64bit(psArgs, RunspaceType.rtNone, OutputType.Xml);
		 }
		
		#endregion

	}
}

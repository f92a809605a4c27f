/*
 * Collects a current UserName, a NewUserName and a FullName, each read from the context with its
 * linked item. It adds the inherited int Result and calls ExecuteDebug. Only the two names have
 * their designer text checked in CacheMetadata. That split shows again in Execute, where FullName
 * is the only input whose ScriptArgument gets false as its last flag.
 */
using System.Activities;
using System.Collections.Generic;
using System.Management.Automation.Runspaces;
using PolicyExecutor.ExecutionEngineEnums;
using System;


namespace PolicyExecutor
{
    public sealed class RenameLocalUserAccount : ScriptActivity
    {
        #region Constructor
		
		public RenameLocalUserAccount()
		 {
		     DisplayName = "Rename Local User Account";
		 }
		
		#endregion Constructor
		#region Arguments
		
		public InArgument<String> UserName { get; set; }
		
		public String UserName_DisplayArg { get; set; }
		
		public InArgument<object> UserName_Item { get; set; }
		public String UserName_ItemProp { get; set; }
		public InArgument<String> NewUserName { get; set; }
		
		public String NewUserName_DisplayArg { get; set; }
		
		public InArgument<object> NewUserName_Item { get; set; }
		public String NewUserName_ItemProp { get; set; }
		public InArgument<String> FullName { get; set; }
		
		public String FullName_DisplayArg { get; set; }
		
		public InArgument<object> FullName_Item { get; set; }
		public String FullName_ItemProp { get; set; }
		#endregion Arguments
		
		#region CacheMetaData
		
		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
		     base.CacheMetadata(metadata);
		
		
		    // Both names are checked by designer text only; FullName_DisplayArg is never passed to
		    // a check.
		    ValidateRequiredString(metadata, "UserName",          UserName_DisplayArg);
		    ValidateRequiredString(metadata, "NewUserName",          NewUserName_DisplayArg);
		    
		}
		
		#endregion CacheMetaData
		#region Execute
		
		protected override void Execute(NativeActivityContext context)
		 {
		     List<ScriptArgument> psArgs = new List<ScriptArgument>();
		     m_dicRunParameters.Clear();
		                                    
		     
		    psArgs.Add(new ScriptArgument("UserName", UserName_ItemProp, typeof(String), UserName.Get(context), UserName.Direction.ToString(), true));
		    AddLinkedOjbect("UserName", UserName_Item.Get(context));
		    
		     
		    psArgs.Add(new ScriptArgument("NewUserName", NewUserName_ItemProp, typeof(String), NewUserName.Get(context), NewUserName.Direction.ToString(), true));
		    AddLinkedOjbect("NewUserName", NewUserName_Item.Get(context));
		    
		     
		    // The last flag is false here, while UserName and NewUserName pass true. FullName is
		    // still linked to its item like the others.
		    psArgs.Add(new ScriptArgument("FullName", FullName_ItemProp, typeof(String), FullName.Get(context), FullName.Direction.ToString(), false));
		    AddLinkedOjbect("FullName", FullName_Item.Get(context));
		    psArgs.Add(new ScriptArgument("Result", typeof(System.Int32), context, Result, false));
		    ExecuteDebug(psArgs);
		 }
		
		#endregion Execute
	}
}

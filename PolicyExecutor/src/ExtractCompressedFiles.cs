/*
 * Gathers a source FileName and a Destination, each read from the workflow context with its linked
 * item. It adds the inherited Result output and hands the list to ExecuteDebug. CacheMetadata
 * passes the designer text of both inputs to ValidateRequiredString. No output other than Result
 * is bound.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using PolicyExecutor.ExecutionEngineEnums;

namespace PolicyExecutor
{
    public sealed class ExtractCompressedFiles : ScriptActivity
    {
        #region Constructor
		
		public ExtractCompressedFiles()
		 {
		     DisplayName = "Extract Compressed files";
		 }
		
		#endregion Constructor
		#region Arguments
		
		public InArgument<String> FileName { get; set; }
		
		public String FileName_DisplayArg { get; set; }
		
		public InArgument<object> FileName_Item { get; set; }
		public String FileName_ItemProp { get; set; }
		public InArgument<String> Destination { get; set; }
		
		public String Destination_DisplayArg { get; set; }
		
		public InArgument<object> Destination_Item { get; set; }
		public String Destination_ItemProp { get; set; }
		#endregion Arguments
		
		#region CacheMetaData
		
		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
		     base.CacheMetadata(metadata);
		
		
		    ValidateRequiredString(metadata, "FileName",          FileName_DisplayArg);
		    ValidateRequiredString(metadata, "Destination",          Destination_DisplayArg);
		    
		}
		
		#endregion CacheMetaData
		#region Execute
		
		protected override void Execute(NativeActivityContext context)
		 {
		     List<ScriptArgument> psArgs = new List<ScriptArgument>();
		     m_dicRunParameters.Clear();
		                                    
		     
		    // FileName is added and linked before Destination. Each input gets both a
		    // ScriptArgument entry and an AddLinkedOjbect call under the same name.
		    psArgs.Add(new ScriptArgument("FileName", FileName_ItemProp, typeof(String), FileName.Get(context), FileName.Direction.ToString(), true));
		    AddLinkedOjbect("FileName", FileName_Item.Get(context));
		    
		     
		    psArgs.Add(new ScriptArgument("Destination", Destination_ItemProp, typeof(String), Destination.Get(context), Destination.Direction.ToString(), true));
		    AddLinkedOjbect("Destination", Destination_Item.Get(context));
		    psArgs.Add(new ScriptArgument("Result", typeof(System.Int32), context, Result, false));
		    ExecuteDebug(psArgs);
		 }
		
		#endregion Execute
	}
}

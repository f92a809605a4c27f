/*
 * Builds the argument list for one script run. The FileName input is read from the workflow
 * context and added along with its linked item. The Hash and inherited Result outputs are bound,
 * and the list is handed to ExecuteDebug. CacheMetadata checks only the designer text for File
 * Name.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using PolicyExecutor.ExecutionEngineEnums;

namespace PolicyExecutor
{
    public sealed class CalculateFileMD5 : ScriptActivity
    {
        #region Constructor
		
		public CalculateFileMD5()
		 {
		     DisplayName = "Calculate File MD5";
		 }
		
		#endregion Constructor
		#region Arguments
		
		public InArgument<String> FileName { get; set; }
		
		public String FileName_DisplayArg { get; set; }
		
		public InArgument<object> FileName_Item { get; set; }
		public String FileName_ItemProp { get; set; }
		public OutArgument<String> Hash { get; set; }
		
		#endregion Arguments
		
		#region CacheMetaData
		
		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
		     base.CacheMetadata(metadata);
		
		
		    // The check is given FileName_DisplayArg, the designer text, so it cannot see what the
		    // FileName expression yields at run time.
		    ValidateRequiredString(metadata, "File Name",          FileName_DisplayArg);
		    
		}
		
		#endregion CacheMetaData
		#region Execute
		
		protected override void Execute(NativeActivityContext context)
		 {
		     List<ScriptArgument> psArgs = new List<ScriptArgument>();
		     m_dicRunParameters.Clear();
		                                    
		     
		    psArgs.Add(new ScriptArgument("FileName", FileName_ItemProp, typeof(String), FileName.Get(context), FileName.Direction.ToString(), true));
		    AddLinkedOjbect("FileName", FileName_Item.Get(context));
		    // Outputs are passed as the OutArgument plus the context, not as a value read with Get
		    // like the FileName input above.
		    psArgs.Add(new ScriptArgument("Hash", typeof(System.String), context, Hash, false));
		    
		    psArgs.Add(new ScriptArgument("Result", typeof(System.Int32), context, Result, false));
		    ExecuteDebug(psArgs);
		 }
		
		#endregion Execute
	}
}

/*
 * Sends a ScanType string and the inherited int Result to ExecuteDebug. ScanType has no display,
 * item or item-property companions and is passed by value through the overload that needs none. It
 * is marked RequiredArgument rather than checked with ValidateRequiredString.
 */
using System;
using System.Activities;
using System.ComponentModel;
using System.Collections.Generic;
using PolicyExecutor.ExecutionEngineEnums;


namespace PolicyExecutor
{
    public sealed class WindowsDefenderScan : ScriptActivity
    {
        #region Properties
        
        /// <summary>
        /// The workflow runtime reports a validation error when this argument is left unbound, so
        /// the base CacheMetadata call is what checks it.
        /// </summary>
        [RequiredArgument]
        public InArgument<String> ScanType { get; set; }
        #endregion
        
        #region Constructor
		
		public WindowsDefenderScan()
		 {
		     DisplayName = "Windows Defender Scan";
		 }
		
		#endregion Constructor
		
		#region CacheMetaData
		
		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
		     base.CacheMetadata(metadata);
		}
		
		#endregion CacheMetaData
		#region Execute
		
		protected override void Execute(NativeActivityContext context)
		 {
		     List<ScriptArgument> psArgs = new List<ScriptArgument>();
		     
		     psArgs.Add(new ScriptArgument("ScanType", typeof(String), ScanType.Get(context), ScanType.Direction.ToString(), true));
		     psArgs.Add(new ScriptArgument("Result", typeof(System.Int32), context, Result, false));
		     ExecuteDebug(psArgs);
		 }
		#endregion
	}
}

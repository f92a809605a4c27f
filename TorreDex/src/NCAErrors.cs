/*
 * Pairs each agent failure with a numeric code in the consecutive range 31001 to 31014 and a log
 * message. AgentImpl returns the code to the COM caller and writes the message to the log,
 * sometimes with extra detail added after it.
 */
using System;

namespace TorreDex
{
	internal class NCAErrors
	{
		public const Int32 DATAPROVIDER_INITIALIZATION_FAILED_CODE = 31001;
		/// <summary>
		/// Every message starts with " *** ERROR:" so failures stand out among the agent's Info log
		/// lines.
		/// </summary>
		public const string DATAPROVIDER_INITIALIZATION_FAILED		= " *** ERROR: Dataprovider Initialization failed.";

		public const Int32 INITIALIZATION_FAILED_CODE = 31002;
		public const string INITIALIZATION_FAILED				     = " *** ERROR: Automation Initialization failed.";

		public const Int32 POLICYID_ISNULLOREMPTY_CODE = 31003;
		public const string POLICYID_ISNULLOREMPTY			   = " *** ERROR: PolicyID is null or empty."; 

		public const Int32 DATAPROVIDER_GET_FAILED_CODE = 31004;
		public const string DATAPROVIDER_GET_FAILED				= " *** ERROR: Dataprovider GET failed.";

		public const Int32 DATAPROVIDER_NOT_INITIALIZED_CODE = 31005;
		public const string DATAPROVIDER_NOT_INITIALIZED		   = " *** ERROR: Dataprovider not initialized.";

		public const Int32 EXECUTE_POLICY_EXCEPTION_CODE = 31006;
		public const string EXECUTE_POLICY_EXCEPTION		   = " *** ERROR: ExecutePolicy unknown exception.";

		/// <summary>
		/// Returned by each lookup method and by Stop when ResultsStore raises
		/// PolicyNotFoundException.
		/// </summary>
		public const Int32 POLICY_INSTANCE_NOT_FOUND_CODE = 31007;
		public const string POLICY_INSTANCE_NOT_FOUND		  = " *** ERROR: The policy instance was not found.";

		public const Int32 AMPFILE_READ_FAILED_CODE = 31008;
		public const string AMPFILE_READ_FAILED			  = " *** ERROR: The amp file was unable to be read.";

		public const Int32 FAILED_TO_BUILD_ARGUMENTCOLLECTION_CODE = 31009;
		public const string FAILED_TO_BUILD_ARGUMENTCOLLECTION     = " *** ERROR: The argument collection failed.";

		public const Int32 FAILED_TO_RETRIEVE_ARGUMENTVALUE_CODE = 31010;
		public const string FAILED_TO_RETRIEVE_ARGUMENTVALUE     = " *** ERROR: The argument value retieval failed.";

		public const Int32 AMP_FILE_VER_NOT_SUPPORTED_CODE = 31011;
		public const string AMP_FILE_VER_NOT_SUPPORTED     = " *** ERROR: This amp file is not supported by this agent";

		/// <summary>
		/// The constructor's exception message is appended to this text both in the log and in
		/// ResultsStore.
		/// </summary>
		public const Int32 AMP_FILE_PARAMETERS_MISMATCH_CODE = 31012;
		public const string AMP_FILE_PARAMETERS_MISMATCH     = " *** ERROR: The supplied parameters don't match this amp file";

		public const Int32 POLICY_CREATION_FAILED_CODE = 31013;
		public const string POLICY_CREATION_FAILED     = " *** ERROR: The policy creation failed";

		/// <summary>
		/// Initialize returns this before any other setup when the PowerShell 2.0 check fails.
		/// </summary>
		public const Int32 POWERSHELL_2_NOTINSTALLED_CODE = 31014;
		public const string POWERSHELL_2_NOTINSTALLED     = " *** ERROR: Powershell 2.0 is not installed on this machine";
	}
}

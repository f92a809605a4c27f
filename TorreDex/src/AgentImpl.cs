/*
 * Exposes a COM agent that loads configuration, checks for PowerShell 2.0 and then queues policies
 * for execution and answers status queries about them. Initialize must run first: it sets up
 * logging, takes the PolicyHandler and AmpReader instances, initializes the data provider and only
 * then sets m_bInitialized. ExecutePolicy fetches the policy's amp content from the data provider,
 * builds a Policy under a new GUID instance ID, records it in ResultsStore and hands it to the
 * PolicyHandler queue. The query methods and Stop read ResultsStore by instance ID. Every entry
 * point returns 0 on success, an NCAErrors code, or 1 for unexpected exceptions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Collections;
using System.Runtime.InteropServices;

using PolicyExecutionEngine;
using Microsoft.Win32;
using System.Globalization;

namespace TorreDex
{
    /// <summary>
    /// A dual interface lets COM clients call the agent either through IDispatch by these DispIds
    /// or directly through the vtable.
    /// </summary>
    [ComVisible(true), GuidAttribute("9CC87636-DB71-4E94-886E-41AAA31E304E"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    interface IAgent
	{
        
        /// <summary>
        /// On success the ref argument receives the new instance ID; on a parameter mismatch or an
        /// unexpected exception it receives the error text instead.
        /// </summary>
        [DispId(1)]
        int ExecutePolicy(string strPolicyID, string strParameters, string strUser, string strDomain, string strPwd,
                          [In, Out] ref string pbstrPolicyInstanceID);

        // Is Policy Instance Running Method
        [DispId(3)]
		int IsPolicyInstanceRunning(string strPolicyInstanceID, [In, Out] ref string strStartTime);
        /// <summary>
        /// The status is the integer value of PolicyStatus.
        /// </summary>
        [DispId(4)]
        int GetPolicyInstanceStatus(string strPolicyInstanceID, out int plStatus);
        [DispId(5)]
        int GetPolicyIdFromInstanceId(string strPolicyInstanceID, [In, Out] ref string pbstrPolicyID);
        [DispId(6)]
        int GetPolicyInstanceLog(string strPolicyInstanceID, [In, Out] ref string strLogLocation);

        // Get Version Method
		[DispId(7)]
		int GetAgentVersion(ref string pbstrVersion);

		// Service Entrypoints
        [DispId(8)]
		int Initialize(string strConfigData, string strLogFilePath);

        /// <summary>
        /// With bForce set, the instance ID is not looked up at all.
        /// </summary>
        [DispId(9)]
        int Stop(string strPolicyInstanceID, bool bForce);
        [DispId(10)]
        int Shutdown();

	}

    /// <summary>
    /// ClassInterface None with ComDefaultInterface means COM clients see only the IAgent members,
    /// created by the ProgId given here.
    /// </summary>
    [ComVisible(true), GuidAttribute("7FE5BF7C-DFAF-44AE-A8FD-863C8B91E2A0"), ComDefaultInterface(typeof(IAgent)), ProgId("CallAM.AgentImpl"), ClassInterface(ClassInterfaceType.None)]
    public class AgentImpl : IAgent
	{
		#region Member Declarations

		private const string	MODULE		= "AgentImpl";
		/// <summary>
		/// Passed unchanged to the data provider configuration's Initialize together with the raw
		/// config data.
		/// </summary>
		private const int		AGENT_REQUIRED_CONFIG_SIZE = 3;

		/// <summary>
		/// The version value under this key is only read for logging; the pass or fail decision
		/// comes from RegistryHelper.VerifyPowershell2Installed.
		/// </summary>
		private const String PWKEY = @"Software\Microsoft\PowerShell\1\PowershellEngine";
		private const String PWVERVAL = "PowershellVersion";

		private AmpReader			m_AmpReader;
		private PolicyHandler		m_PolicyHandler;

		/// <summary>
		/// Set only after the data provider initializes; ExecutePolicy refuses to run while it is
		/// false.
		/// </summary>
		private bool m_bInitialized;
		#endregion
		
		#region AMP API Implementation

		public int Initialize(string strConfigData, string strLogFilePath)
		{
			try
            {

				// configure the utilities
				//
				// utility initializations and configurations
				//
				PolicyExecutor.FileUtils.LogPath				= strLogFilePath;

				//
				// Setup logger
				//
                Logger.Init(strLogFilePath);

				// The config data arrives base64 encoded, so it is decoded before logging.
				Logger.Info("Intit: " + AmpReader.DecodeFrom64(strConfigData), MODULE);

				Logger.Info(String.Format("Current Cultre [ {0} ]",
					CultureInfo.CurrentCulture.ToString()),MODULE);

				String sVer = PolicyExecutor.RegistryHelper.ReadHKLMString(PWKEY,PWVERVAL);
				Logger.Info(String.Format("Found version: [ {0} ]",sVer),MODULE);

				// A missing PowerShell 2.0 ends initialization with code 31014 before any instance
				// or data provider setup, leaving the agent uninitialized.
				if(!verifyPS2())
				{
					Logger.Info(String.Format("Found version: [ {0} ]",sVer),MODULE);
					Logger.Info("PS 2.0 Not Installed...initialize failed",MODULE);
					Logger.Error(NCAErrors.POWERSHELL_2_NOTINSTALLED,MODULE);
					return NCAErrors.POWERSHELL_2_NOTINSTALLED_CODE;
				}

				// Singleton initializations
				//
				if (m_PolicyHandler == null) 
				{
					m_PolicyHandler				= PolicyHandler.Instance;
				} // if
				if (m_AmpReader == null) 
				{
					m_AmpReader					= AmpReader.Instance;
				} // if

				try
				{
					// A throw here returns 31001 and leaves m_bInitialized false, so later
					// ExecutePolicy calls fail with 31005.
					PolicyExecutor.dataProvider.DravoVikConfiguration.Initialize(strConfigData, AGENT_REQUIRED_CONFIG_SIZE);
				}
				catch (Exception e)
				{
					Logger.Error(NCAErrors.DATAPROVIDER_INITIALIZATION_FAILED, MODULE);
					Logger.Error("DP initialize returned: " + e.Message, MODULE);
					return NCAErrors.DATAPROVIDER_INITIALIZATION_FAILED_CODE;
				}

				m_bInitialized = true;
				Logger.Info("Dataprovider Intitialized", MODULE);

				
				// Scripts, logs and results all share the caller's log path.
				m_AmpReader.ScriptDirectory			= strLogFilePath;
				m_AmpReader.LogDirectory			= strLogFilePath;
				m_AmpReader.ResultsDirectory		= strLogFilePath;

				return 0;
			}
			catch(Exception e)
			{
				Logger.Error(e, MODULE);
				// Any other exception during setup maps to 31002.
				return NCAErrors.INITIALIZATION_FAILED_CODE;
			}
		}

		public int ExecutePolicy(string strPolicyID, string strParameters, string strUser, string strDomain, string strPwd,
			ref string pbstrPolicyInstanceID)
		{
            Logger.Info("ExecutePolicy ID: " + strPolicyID + " Parms: " + strParameters,MODULE);

			if(!string.IsNullOrEmpty(strUser))
			{
				Logger.Info("User: " + strUser + " Domain: "+ strDomain,MODULE);
			}
			else
			{
				Logger.Info("No credentials supplied",MODULE);
			}
			try
			{
				if (string.IsNullOrEmpty(strPolicyID))
				{
					Logger.Error(NCAErrors.POLICYID_ISNULLOREMPTY, MODULE);
					return NCAErrors.POLICYID_ISNULLOREMPTY_CODE;
				}
				Logger.Info("PolicyID: "+strPolicyID,MODULE);

				// Overwritten through the ref argument by Get_WSDL with the policy's amp content.
				string amp = "nca";
				if (m_bInitialized)
				{
					int nRetVal = PolicyExecutor.dataProvider.DataproviderWSDL.Get_WSDL(strPolicyID, ref amp);
					// The data provider's own nonzero code is passed back as is, not mapped to an
					// NCAErrors code.
					if (nRetVal != 0)
					{
						Logger.Error(NCAErrors.DATAPROVIDER_GET_FAILED,MODULE);
						Logger.Error("DP Get returned: " + nRetVal.ToString(),MODULE);
						return nRetVal;
					}
					Logger.Info("Get: "+amp, MODULE);

					// Amp content in a version this agent does not support is rejected with 31011
					// before any instance is created.
					if(!PolicyExecutor.AmpVersion.Supported(amp))
					{
						Logger.Error(NCAErrors.AMP_FILE_VER_NOT_SUPPORTED,MODULE);
						return NCAErrors.AMP_FILE_VER_NOT_SUPPORTED_CODE;
					}

					// The instance ID is handed back to the caller before the Policy is built, so
					// later failures overwrite it with error text.
					string strPolicyInstanceID = Guid.NewGuid().ToString();
					pbstrPolicyInstanceID = strPolicyInstanceID;
					Logger.Info("PolicyInstID: "+strPolicyInstanceID, MODULE);

					PolicyExecutor.Policy policy = null;

					try
					{
						policy = new PolicyExecutor.Policy(strPolicyID, strParameters, amp, strPolicyInstanceID);
					}
					catch (PolicyExecutor.PolicyExecutorExceptions.StartParametersInvalidException e)
					{
						// The caller receives the exception message in place of an instance ID;
						// the error is recorded under the policy ID because the instance was never
						// added to ResultsStore.
						pbstrPolicyInstanceID = e.Message;
						Logger.Error(NCAErrors.AMP_FILE_PARAMETERS_MISMATCH+" "+e.Message,MODULE);
						// Set the result store if amp file received parameters didn't match this one
						try
						{
							ResultsStore.SetError(strPolicyID, NCAErrors.AMP_FILE_PARAMETERS_MISMATCH+" "+e.Message);
						}
						catch (Exception) { }
						return NCAErrors.AMP_FILE_PARAMETERS_MISMATCH_CODE;
					}

					if(policy == null)
					{
						Logger.Error(NCAErrors.POLICY_CREATION_FAILED,MODULE);
						return NCAErrors.POLICY_CREATION_FAILED_CODE;
					}

					// Setup credentials for script running as 
					if(!string.IsNullOrEmpty(strUser))
					{
						Logger.Info("Credentials provided for User: " + strUser + " Domain: "+ strDomain,MODULE);
						policy.UserName = strUser;
						policy.Domain = strDomain;
						policy.Password = strPwd;
					}

					// Add the instance to the result store
					ResultsStore.Add(strPolicyInstanceID, policy);
					// The instance is stored and marked PendingOnServer before it is queued, so
					// status queries can find it as soon as the handler receives it.
					ResultsStore.UpdateStatus(strPolicyInstanceID, PolicyStatus.PendingOnServer);

					Logger.Info("Queue PolicyName: " + policy.PolicyName,MODULE);
					m_PolicyHandler.EnqueuePolicy(policy);

					return 0;
				}
				else
				{
					Logger.Error (NCAErrors.DATAPROVIDER_NOT_INITIALIZED,MODULE);
					ResultsStore.SetError(strPolicyID, NCAErrors.DATAPROVIDER_NOT_INITIALIZED);
					return NCAErrors.DATAPROVIDER_NOT_INITIALIZED_CODE; 
				}
			}
			catch(Exception e)
			{
				// As with the parameter mismatch, the out value carries the error message and
				// ResultsStore gets the error under the policy ID; a failure while storing the
				// error is swallowed so the caller still gets 31006.
				pbstrPolicyInstanceID = (String)e.Message;
				Logger.Error(e, MODULE);
				try
				{
					ResultsStore.SetError(strPolicyID, NCAErrors.EXECUTE_POLICY_EXCEPTION+" "+e.Message);
				}
				catch (Exception) { }
				return NCAErrors.EXECUTE_POLICY_EXCEPTION_CODE;
			}
		}

		public int IsPolicyInstanceRunning(string strPolicyInstanceID, ref string strStartTime)
		{
			Logger.Info("IsPolicyInstanceRunning: " + strPolicyInstanceID,MODULE);
			try 
			{
				int nReturn;
				// Returns 0 only for Running; for any other state the start time is still filled
				// in and the numeric PolicyStatus is returned instead.
				if(PolicyStatus.Running == ResultsStore.GetStatus(strPolicyInstanceID))
				{
					// The start time is converted to UTC and formatted with the pattern yyyy-MM-dd
					// HH:mm:ss.
					strStartTime = ResultsStore.GetStartTime(strPolicyInstanceID).ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
					return 0;
				}
				else
				{
					strStartTime = ResultsStore.GetStartTime(strPolicyInstanceID).ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
					nReturn = (int)ResultsStore.GetStatus(strPolicyInstanceID);
				}
				return nReturn;
			}
			catch (PolicyNotFoundException) 
			{
				Logger.Error(NCAErrors.POLICY_INSTANCE_NOT_FOUND+" "+strPolicyInstanceID, MODULE);
				return NCAErrors.POLICY_INSTANCE_NOT_FOUND_CODE;
			}
			catch (Exception e) 
			{
				Logger.Error(e, MODULE);
				return 1;
			}
		}

        public int GetPolicyInstanceStatus(string strPolicyInstanceID, out int plStatus)
        {
			Logger.Info("GetPolicyInstanceStatus: " + strPolicyInstanceID,MODULE);
            // The out parameter must be assigned on every path, so it starts at 0 before the
            // lookup can throw.
            plStatus = 0;
            try
            {
				PolicyStatus Status = ResultsStore.GetStatus(strPolicyInstanceID);
                plStatus = (int)Status;
                return 0;
            }
			catch (PolicyNotFoundException e)
			{
				Logger.Error(e.Message,MODULE);
				return NCAErrors.POLICY_INSTANCE_NOT_FOUND_CODE;
			}
            catch (Exception e)
            {
                Logger.Error(e, MODULE);
                return 1;
            }
        }

        public int GetPolicyIdFromInstanceId(string strPolicyInstanceID, ref string pbstrPolicyID)
        {
			Logger.Info("GetPolicyIdFromInstanceId: " + strPolicyInstanceID, MODULE);
            try
            {
                // Unknown instance IDs raise PolicyNotFoundException, which maps to 31007.
                pbstrPolicyID = ResultsStore.GetPolicyID(strPolicyInstanceID);
                return 0;
            }
			catch (PolicyNotFoundException e)
			{
				Logger.Error(e.Message,MODULE);
				return NCAErrors.POLICY_INSTANCE_NOT_FOUND_CODE;
			}
			catch (Exception e)
            {
                Logger.Error(e, MODULE);
                return 1;
            }
        }

		public int GetPolicyInstanceLog(string strPolicyInstanceID, ref string strLog)
		{
			Logger.Info("GetPolicyInstanceLog: " + strPolicyInstanceID,MODULE);
			try
			{
				// The ref argument receives the stored results text rather than a file location.
				strLog = ResultsStore.GetResults(strPolicyInstanceID);
				return 0;
			}
			catch (PolicyNotFoundException e)
			{
				Logger.Error(e.Message,MODULE);
				return NCAErrors.POLICY_INSTANCE_NOT_FOUND_CODE;
			}
			catch (Exception e)
			{
				Logger.Error(e,MODULE);
				return 1;
			}
		}

		public int GetAgentVersion(ref string pbstrVersion)
		{
			Logger.Info("GetAgentVersion",MODULE);
			Assembly asm       = Assembly.GetExecutingAssembly();
			AssemblyName asmN  = asm.GetName();
			pbstrVersion = asmN.Version.ToString(4);
			return 0;
		}

        public int Stop(string strPolicyInstanceID, bool bForce)
        {
			Logger.Info("Stop : " + strPolicyInstanceID, MODULE);
            try
            {
                if (bForce)
                {
                    Logger.Info("Force Stop",MODULE);
					m_AmpReader.Stop();
                }
                else
                {
                    // Without force, the stop happens only when the instance is Running; otherwise
                    // its numeric status is returned and nothing is stopped.
                    PolicyStatus Status = ResultsStore.GetStatus(strPolicyInstanceID);
                    if (PolicyStatus.Running == Status)
                    {
						m_AmpReader.Stop();
                    }
                    else
                    {
                        return (int)Status;
                    }
                }
                return 0;
            }
			catch (PolicyNotFoundException e)
			{
				Logger.Error(e.Message,MODULE);
				return NCAErrors.POLICY_INSTANCE_NOT_FOUND_CODE;
			}
            catch (Exception e)
            {
                Logger.Error(e, MODULE);
                return 1;
            }
        }

		public int Shutdown()
		{
			Logger.Info("Shutdown", MODULE);
			try
			{
				// A forced Stop never reads the instance ID, so any placeholder string works here
				// before the handler queue is cleared.
				Stop("unused", true);
				m_PolicyHandler.Clear();
				return 0;
			}
			catch (Exception e)
			{
				Logger.Error(e, MODULE);
				return 1;
			}
		}

		private bool verifyPS2()
		{
			if(!PolicyExecutor.RegistryHelper.VerifyPowershell2Installed())
			{
				return false;
			}
			return true;
		}

		#endregion
	}
}

/*
 * Reads a task's parameter table and splits four comma-separated entries into lists used to sort
 * antivirus events by detection type and by failed, warning or normal action, plus one boolean
 * flag. ValidateParams must run before the properties are read; until then the lists are null.
 * Missing keys do not throw: each adds a message to the returned string, so an empty result means
 * all four list keys were present and highwatermark, if given, parsed.
 */
using System;
using System.Collections;
using dradaria.agent.framework;
using System.Text;
using log4net;

namespace dradaria.agent.AVDefenderModule
{
	/// <summary>
	/// Parameters of the antivirus events service task.
	/// </summary>
	public class AVDefenderEventsServiceParams
	{
		#region Private Variables
		private ArrayList	_mDetectionTypesList	= null;
		private ArrayList	_mFailStatusList	= null;
		private ArrayList	_mWarnStatusList	= null;
		private ArrayList	_mNormalStatusList	= null;

		private Hashtable	_mTaskParameter		= null;
		private bool		_mFistScanOfTheService	= false;
		#endregion Private Variables

		#region Public Methods.
		/// <summary>
		/// Validate params.
		/// </summary>
		public string ValidateParams(DTORequest dtoRequest, AgentLog logger)
		{
			StringBuilder sbErrorMessage = new StringBuilder();

			// The table is kept so the TaskParameter property can expose it after validation.
			_mTaskParameter = dtoRequest.getTaskParameter();
			if (_mTaskParameter.ContainsKey("Failed_Actions_List"))
			{
				// The value must be a string or the cast throws. Split does not trim, so "a, b"
				// yields "a" and " b", and an empty value yields one empty entry.
				_mFailStatusList = new ArrayList(((string)_mTaskParameter["Failed_Actions_List"]).Split(','));
			}
			else 
			{
				// Each missing key adds its own message prefixed with "|||||", so several failures
				// arrive joined in one string.
				sbErrorMessage.Append("|||||FAILED_STATUS List is empty");
				logger.Error("BitDefenderEventsService: ValidateParams - FAILED_STATUS List is empty.");
			}

			if (_mTaskParameter.ContainsKey("Detection_Type_List"))
			{
				_mDetectionTypesList = new ArrayList(((string)_mTaskParameter["Detection_Type_List"]).Split(','));
			}
			else 
			{
				sbErrorMessage.Append("|||||DETECTION_TYPE_LIST_KEY List is empty");
				logger.Error("BitDefenderEventsService: ValidateParams - Detection Types List is empty.");
			}

			if (_mTaskParameter.ContainsKey("Warning_Actions_List"))
			{
				_mWarnStatusList = new ArrayList(((string)_mTaskParameter["Warning_Actions_List"]).Split(','));
			}
			else 
			{
				sbErrorMessage.Append("|||||WARNING_STATUS List is empty");
				logger.Error("BitDefenderEventsService: ValidateParams - WARNING_STATUS List is empty.");
			}

			if (_mTaskParameter.ContainsKey("Normal_Actions_List"))
			{
				_mNormalStatusList = new ArrayList(((string)_mTaskParameter["Normal_Actions_List"]).Split(','));
			}
			else 
			{
				sbErrorMessage.Append("|||||NORMAL_STATUS List is empty");
				logger.Error("BitDefenderEventsService: ValidateParams - NORMAL_STATUS List is empty.");
			}

			// The flag defaults to true and stays true when the key is absent or blank.
			_mFistScanOfTheService = true;
			// highwatermark, default true
			if (_mTaskParameter.ContainsKey("highwatermark"))
			{
				try
				{
					if (string.IsNullOrEmpty(((string)_mTaskParameter["highwatermark"]).Trim()) == false)
					{
						// Convert.ToBoolean accepts "true" or "false" in any case; "no" throws
						// before the assignment, so the flag keeps its default true.
						_mFistScanOfTheService = System.Convert.ToBoolean(((string)_mTaskParameter["highwatermark"]).Trim());
						if (logger.IsInfoEnabled) logger.InfoFormat("AVDefenderEventsService: ValidateParams - Received consecutive HIGHWATERMARK_KEY: {0}", _mFistScanOfTheService.ToString());
					}
				}
				catch(System.Exception err2)
				{
					// A parse failure is reported in the returned string rather than thrown to the
					// caller.
					sbErrorMessage.Append("/n HIGHWATERMARK_KEY parse failed");
					if (logger.IsErrorEnabled) logger.ErrorFormat("AVDefenderEventsService: *** ERROR *** ValidateParams Failed - HIGHWATERMARK_KEY Error: {0}", err2.Message);
				}
			}

			return sbErrorMessage.ToString();
		}
		#endregion Public Methods

		#region Properties
		/// <summary>
		/// Stays null if ValidateParams did not find the matching key.
		/// </summary>
		public ArrayList FailStatusList
		{
			get { return _mFailStatusList; }
		}
		public ArrayList WarnStatusList
		{
			get { return _mWarnStatusList; }
		}
		public ArrayList NormalStatusList
		{
			get { return _mNormalStatusList; }
		}
		public Hashtable TaskParameter
		{
			get { return _mTaskParameter; }
			set { _mTaskParameter = value; }
		}
		/// <summary>
		/// Settable, so callers can override the parsed value after validation.
		/// </summary>
		public bool FistScanOfTheService
		{
			get { return _mFistScanOfTheService; }
			set { _mFistScanOfTheService = value; }
		}

		public ArrayList DetectionTypesList
		{
			get { return _mDetectionTypesList; }
			set { _mDetectionTypesList = value; }
		}
		#endregion Properties
	}
}

/*
 * Holds the agent's AV maintenance settings as one shared instance, filled from
 * AVDefenderConfig.xml in ../config through the ConfigurationFile base class when that instance is
 * built. Fields marked ConfigurationItem are the persisted settings. Field initializers supply
 * their defaults, and Load runs afterwards in the constructor. Some property setters call Save at
 * once, some only when the value changed, and others change the value in memory only, so whether a
 * change reaches the file depends on which property is used. The three T_Config profile slots and
 * a few other fields carry no ConfigurationItem attribute.
 */
using System;
using dradaria.agent.framework.Configuration;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.AVDefenderMaintenance
{
    // Purpose of this class is to store information that needs to survive MSP reinstall
    // Keep particular settings from AVDefenderConfig.xml
    [ConfigurationFile("AVDefenderConfig.xml", "../config")]
    public class AVDefenderConfig : ConfigurationFile
    {
		/// <summary>
		/// Created during type initialization, so the constructor's Load has already read the XML
		/// before any caller gets Instance.
		/// </summary>
		private static readonly AVDefenderConfig instance = new AVDefenderConfig();

		[ConfigurationItem]
		public bool EnabledReadOnly;

		[ConfigurationItem]
		private bool frozen = false;

		[ConfigurationItem]
		private bool allowUpgrade;

		// To make sure profile is applied before license flag is turned on,
		// because profile automatically applies license.
		[ConfigurationItem]
		public bool IsProfileApplied;

		[ConfigurationItem]
		public bool ScanOnInstall = false;

		[ConfigurationItem]
		public bool UpgradeInprogress = false;
		/// <summary>
		/// Unlike its neighbours, this interval carries no ConfigurationItem attribute.
		/// </summary>
		public long ProfileApplyIntervalHrs = 12;

		[ConfigurationItem] public int LicenseApplyIntervalDays = 30;
		[ConfigurationItem] public int LicenseRenewalDays = 90;
		[ConfigurationItem] public bool PerformWmiCheckBeforeInstall { get; set; }
		[ConfigurationItem] public bool RemoveThirdPartyAV { get; set; }
		[ConfigurationItem] public bool MaintenanceMode { get; set; }

		/// <summary>
		/// Profile data set and read through the TConfig properties; these fields carry no
		/// ConfigurationItem attribute, and nothing here saves them.
		/// </summary>
		T_Config tConfigProfile = null;
		T_Config tConfigDefaultProfileSettings = null;
		T_Config tConfigProfileName = null;

		/// <summary>
		/// Private, so the static instance is the only one. Field initializers have already run
		/// when Load is called, so the defaults are in place beforehand.
		/// </summary>
		private AVDefenderConfig()
		{
			Load();
		}

		public static AVDefenderConfig Instance
		{
			get { return instance; }
		}

		[ConfigurationItem]
		private TriState enabled = TriState.UnknownState;

		[ConfigurationItem]
		private long? rebootPendingTime = null;

		[ConfigurationItem] private bool enableProfileApply = true;

		/// <summary>
		/// Comma-separated version list, exposed read-only through UpgradeSupportedVersions.
		/// </summary>
		[ConfigurationItem] private String upgradeSupportedVersions = "15.0.575,16.0.1128";
		[ConfigurationItem] private String installedComponentVersion = "0.0.0.0";

		// BitDefender probe stuff. Unless BitDefender changes this, keep it like this
		[ConfigurationItem] public String ProductNameInRegistry = "Endpoint Security by Branovik";
		[ConfigurationItem] public String UnmanagedProductNameInRegistry = "Security Manager AV Defender";
		[ConfigurationItem] public String ProductVersionInRegistry = "DisplayVersion";
		[ConfigurationItem] public String ExpectedAVdefVersion = "4.1.12";

		// Scan Task Stuff
		[ConfigurationItem] private String scheduleType = "OnceNow";
		[ConfigurationItem] private String scheduleWeekDays = String.Empty;
		[ConfigurationItem] private String startTime = String.Empty;
		[ConfigurationItem] private int endTimeDurationHours = 1;
		/// <summary>
		/// Kept as a string starting at "0" with no ConfigurationItem attribute, unlike
		/// lastRetryTimeStampCompleted below.
		/// </summary>
		private String retryTimeStamp = "0";
		[ConfigurationItem] private String lastRetryTimeStampCompleted = String.Empty;

		[ConfigurationItem] private TriState firewallEnabled = TriState.UnknownState;

		// Policy update
		[ConfigurationItem] private int updatePolicyTimeOut = 300000; // By Default 5 mins

		/// <summary>
		/// Defaults to one year before the moment the instance is created.
		/// </summary>
		[ConfigurationItem] private DateTime lastSignatureDtDetected = DateTime.Now.AddYears(-1);
		[ConfigurationItem] private int signatureUpdIntervalInMinutes = 60;

		[ConfigurationItem] private int signatureThresholdToUseExternalSrv = 3;


		// external update server name/address
		[ConfigurationItem] private string externalUpdateServerLocation = "http://upgrade.bitdefender.com";

		// proxy auth
		[ConfigurationItem] private string proxyUser = String.Empty;
		[ConfigurationItem] private string proxyPassword = String.Empty;
		// proxy server name/address
		[ConfigurationItem] private string proxyServer = String.Empty;
		[ConfigurationItem] private bool allowExternalUpdateServer;
		[ConfigurationItem] private int proxyPort;
		[ConfigurationItem] private long lastProfileAppliedTime = 0;

		/// <summary>
		/// Plain field with no ConfigurationItem attribute; see the property below for its locking.
		/// </summary>
		private bool newInstallationInfoAvailable;

		private object lockNewInstallationInfoAvailable = new object();

		/// <summary>
		/// Saves only when the value differs, so reassigning the current state causes no write.
		/// </summary>
		public TriState Enabled
		{
			get { return enabled;}
			set { if(value != enabled) { enabled = value; Save(); } }
		}

		public bool Frozen
		{
			get { return frozen; }
			set { if (value != frozen) { frozen = value; Save(); } }
		}

		public long? RebootPendingTime
		{
			get { return rebootPendingTime; }
			set { if (value != rebootPendingTime) { rebootPendingTime = value; Save(); } }
		}


		public bool AllowUpgrade
		{
			get { return allowUpgrade; }
			set { if (value != allowUpgrade) { allowUpgrade = value; Save(); } }
		}

	    public bool EnableProfileApply
	    {
		    get { return enableProfileApply; }
		    set
		    {
			    if (value != enableProfileApply)
			    {
				    enableProfileApply = value;
				    Save();
			    }
		    }
	    }

	    public String UpgradeSupportedVersions
	    {
		    get { return upgradeSupportedVersions;}
	    }

		public String InstalledComponentVersion
		{
			get { return installedComponentVersion; }
			set
			{
				if (installedComponentVersion != value)
				{
					installedComponentVersion = value;
					Save();
				}
			}
		}

		/// <summary>
		/// These scan-schedule setters change memory only; the new values reach the file only when
		/// some other setter or caller runs Save.
		/// </summary>
		public String ScheduleType { get { return scheduleType;} set { scheduleType = value; } 
		}

		public String ScheduleWeekDays { get { return scheduleWeekDays;} set { scheduleWeekDays = value; }
		}

		public String StartTime { get { return startTime;} set { startTime = value;} 
		}

		public int EndTimeDurationHours { get { return endTimeDurationHours; } set { endTimeDurationHours = value; }
		}

		public String RetryTimeStamp { get { return retryTimeStamp; } set { retryTimeStamp = value;} 
		}

		/// <summary>
		/// Saves on every assignment, even when the value is unchanged.
		/// </summary>
		public String LastRetryTimeStampCompleted { get { return lastRetryTimeStampCompleted; } set { lastRetryTimeStampCompleted = value; Save(); }
		}

	    /// <summary>
	    /// The profile accessors are plain get/set with no Save.
	    /// </summary>
	    public T_Config TConfigProfile
	    {
		    get { return tConfigProfile; }
		    set { tConfigProfile = value; }
	    }

	    public T_Config TConfigDefalutProfileSettings
	    {
		    get { return tConfigDefaultProfileSettings; }
		    set { tConfigDefaultProfileSettings = value; }
	    }

	    public T_Config TConfigProfileName
	    {
		    get { return tConfigProfileName; }
		    set { tConfigProfileName = value; }
	    }

		/// <summary>
		/// Same change-only Save rule as Enabled.
		/// </summary>
		public TriState FirewallEnabled { get { return firewallEnabled; } set { if (value != firewallEnabled) { firewallEnabled = value; Save(); } } }

		public int UpdatePolicyTimeOut { get { return updatePolicyTimeOut;} set { updatePolicyTimeOut = value; } 
		}

		/// <summary>
		/// Saves on every assignment, changed or not.
		/// </summary>
		public DateTime LastSignatureDtDetected
		{
			get { return lastSignatureDtDetected; }
			set { lastSignatureDtDetected = value; Save(); }
		}

		public int SignatureUpdIntervalInMinutes { get { return signatureUpdIntervalInMinutes; } set { signatureUpdIntervalInMinutes = value; }
		}

		public int SignatureThresholdToUseExternalSrv { get { return signatureThresholdToUseExternalSrv; } set { signatureThresholdToUseExternalSrv = value; }
		}

		/// <summary>
		/// The update-server and proxy settings change memory only, like the schedule setters
		/// above.
		/// </summary>
		public string ExternalUpdateServerLocation { get { return externalUpdateServerLocation; } set { externalUpdateServerLocation = value; } }
		public bool AllowExternalUpdateServer { get { return allowExternalUpdateServer; } set { allowExternalUpdateServer = value; } }
		public string ProxyUser { get { return proxyUser; } set { proxyUser = value; } }
		public string ProxyPassword { get { return proxyPassword; } set { proxyPassword = value; } }
		public string ProxyServer { get { return proxyServer; } set { proxyServer = value; } }
		public int ProxyPort { get { return proxyPort; } set { proxyPort = value; } }

		/// <summary>
		/// Also saves on every assignment.
		/// </summary>
		public long LastProfileAppliedTime { get { return lastProfileAppliedTime; } set { lastProfileAppliedTime = value; Save(); } }

		/// <summary>
		/// Writes go through lockNewInstallationInfoAvailable; the getter reads the field without
		/// taking the lock.
		/// </summary>
		public bool NewInstallationInfoAvailable
		{
			get
			{
				return newInstallationInfoAvailable;
			}
			set
			{
				lock (lockNewInstallationInfoAvailable)
				{
					newInstallationInfoAvailable = value;
				}
			}
		}
	}
}

/*
 * Installs, configures, starts, stops and removes a remote-support service bundle on the local
 * Windows machine. The bundle is a web-host Windows service registered through InstallUtil, plus
 * an optional VNC-style desktop service and an optional Telnet service. Install runs a fixed
 * chain: stop services, install the .NET 4 runtime, unzip the package, register the assembly in
 * the GAC and the service, register VNC, write settings, then install Telnet. The chain halts at
 * the first failing step; on success it starts the services and adds them to safe boot.
 * ConfigureService copies values from RCConfig, ServerConfig and CredentialsConfig into an XML
 * settings file, encrypting passwords with DPAPI, and saves only when a value differs. Static
 * flags and LightsOn decide which services the start, stop and check methods touch, and InitPaths
 * must fill the static path fields before any path is used.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.Reboot;
using RemoteControl.NRM;

namespace RemoteControl
{
    public class NRMInterface
    {

        /// <summary>
        /// Appended to the appliance base directory, so the install folder is a sibling folder
        /// named NRM one level above the base directory.
        /// </summary>
        private const String INSTALLLOCATIONSUFFIX = "\\..\\NRM";
        private const String WEBHOSTDLLSUFFIX = "\\RSMWebHost.dll";
        private const String RSMWINSERVICEEXESUFFIX = "\\RSMWinService.exe";
        /// <summary>
        /// Relative to the install location; ConfigureService loads this XML file and writes it
        /// back only when a setting changed.
        /// </summary>
        private const String RSMWINSERVICEEXECONFIGSUFFIX = "\\RSMWeb\\RSMSettings.xml";
        private const String PHYSICALDIRSUFFIX = "\\RSMWeb";
        private const String INSTALLUTILEXECUTABLE = "InstallUtil.exe";
        private const String VIRTUALPATH = "/RSM";
        /// <summary>
        /// Combined with the install location into m_VNCPath, which is launched with one of the
        /// four switch strings below.
        /// </summary>
        private const String VNCINSTALLER = "\\UltraVNCServer\\winrdp.exe";
        private const String TELNETINSTALLER = "\\TelnetInstaller.exe";
        private const String DOTNET4BOOTSTRAP_PATH = "\\CACHE";
        /// <summary>
        /// Each switch is passed as the whole argument string. RegisterVNCService and
        /// UnRegisterVNCService pick the Vista pair when Utility.IsVistaAndAbove is true and the
        /// older pair otherwise.
        /// </summary>
        private const String VNCSERVICE_REGISTERCMD_preVista = " -install";
        private const String VNCSERVICE_REGISTERCMD_Vista = " -installhelper";
        private const String VNCSERVICE_UNREGISTERCMD_preVista = " -uninstall";
        private const String VNCSERVICE_UNREGISTERCMD_Vista = " -uninstallhelper";
        /// <summary>
        /// These service names are used both for ServiceUtil calls and as the registry names in the
        /// safe-boot-with-network entries.
        /// </summary>
        private const String VNC_SERVICE_NAME = "winrdp_service";
        private const String RSM_WEB_SERVICE_NAME = "RSMWebServer";
        private const String TELNET_SERVICE_NAME = "TlntSvr";

        /// <summary>
        /// Process names used by KillAllProcess and as the kill fallback in StopServiceForced.
        /// </summary>
        private const String RSM_WINFORM_PROC_NAME = "RSMWinForm";
        private const String WINRDP_PROC_NAME = "winrdp";
        private const String SECLOGON_SERVICE_NAME = "seclogon";

        /// <summary>
        /// Optional entropy given to ProtectedData in both Encrypt and Decrypt; a value stored
        /// under one entropy cannot be unprotected with another.
        /// </summary>
        private const String EncryptionKey = "<ENTROPY_PLACEHOLDER>";

        /// <summary>
        /// Static, so it is shared by every instance. When false, the VNC service is skipped by
        /// register, stop, start, health check and safe-boot add, though RemoveSafeBootOptions
        /// removes it regardless.
        /// </summary>
        private static bool IsWinRDPBased = false;

        private const String BACKSLASH = "\\";
        private const char SPLIT_STR = '\\';

        /// <summary>
        /// Timeout handed to ServiceUtil for service stops and starts throughout this class.
        /// </summary>
        static TimeSpan TimeSpan_2_Min = new TimeSpan(0, 2, 0);
        /// <summary>
        /// 1000 * 60 * 5 = 300000 ms, the upper bound passed to WaitForExit in ProcessLaunchHelper.
        /// </summary>
        const int ProcessLaunchMaxWaittime = 1000 * 60 * 5; //5 minutes.

        static private dradaria.agent.framework.AgentLog logger = new dradaria.agent.framework.AgentLog(log4net.LogManager.GetLogger(typeof(NRMInterface)));
        // Added for Telnet Plugin.
        static bool IsTelnetBased = false;

        /// <summary>
        /// Static paths stay null until InitPaths runs; Install, UnInstall and the static
        /// ConfigureService each call InitPaths first for that reason.
        /// </summary>
        private static String m_ProgramFilesPath;
        private static String m_InstallLocationPath;
        private static String m_FrameworkFilePath;
        private static String m_InstallUtilPath;
        private static String m_RSMWinServicePath;
        private static String m_VNCPath;
        // Added For Telnet Plugin.
        private static String m_TelnetInstallerPath;

        /// <summary>
        /// Set by DotNetInstall and read by RSMRebootHandler after a successful Install; it stays
        /// null on an instance that never ran DotNetInstall.
        /// </summary>
        private RemoteControl.NRM.Net4InstallerProcessReturnInfo InstallReturnInfo;

        /// <summary>
        /// Archive that ExtractFiles opens. The default is a bare file name, so without the path
        /// constructor it resolves against the process's current directory.
        /// </summary>
        private String RSMWINSERVICESETUPZIP = "RSM.zip";

        public NRMInterface(String InstallerPath)
        {
            RSMWINSERVICESETUPZIP = InstallerPath;
        }

        public NRMInterface()
        {
        }

        /// <summary>
        /// LightsOn is true after TurnOnTheLights or NRMFirstTunnelWarmup and false after
        /// TurnOffTheLights. Together with IsWinRDPBased it gates starting and health-checking the
        /// VNC service.
        /// </summary>
        private static bool LightsOn
        {
            get
            {
                return lightsOn;
            }
            set
            {
                lightsOn = value;
            }
        }
        private static bool lightsOn = false;

        public static void SetWinRDPBased(bool IsWinRDP)
        {
            if (IsWinRDPBased != IsWinRDP)
            {
                IsWinRDPBased = IsWinRDP;
            }
        }

        // Added For Telnet Plugin

        public static void SetTelnetBased(bool valueToBeSet)
        {
            if (IsTelnetBased != valueToBeSet)
            {
                IsTelnetBased = valueToBeSet;
            }
        }

        /// <summary>
        /// Builds the argument string and runs the executable hidden, without a shell. With
        /// DoubleQuote false, CommandLine is used as is and options is ignored. With DoubleQuote
        /// true, CommandLine is quoted and prefixed by options, e.g. options "/u" and
        /// C:\x\RSMWinService.exe give /u "C:\x\RSMWinService.exe". The result is true once the
        /// process has started and the wait has returned; the exit code and the stderr text do not
        /// affect it. Only an exception yields false and ErrorMessage.
        /// </summary>
        private static bool ProcessLaunchHelper(String ProcessToExecute, String CommandLine, String options, String NameForLogging, out String ErrorMessage, Boolean DoubleQuote)
        {
            bool ret = false;
            ErrorMessage = null;
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("{0}: Started....", NameForLogging);
            }

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(ProcessToExecute);
                if (!DoubleQuote)
                {
                    startInfo.Arguments = CommandLine;
                }
                else if (options != null)
                {
                    startInfo.Arguments = options + " \"" + CommandLine + "\"";
                }
                else
                {
                    startInfo.Arguments = "\"" + CommandLine + "\"";
                }
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardError = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.CreateNoWindow = true;
                Process pro = Process.Start(startInfo);
                // Stderr is drained before waiting so a child that fills the redirected pipe
                // cannot block. ReadToEnd only returns once the child closes stderr, so the
                // five-minute limit applies after that.
                string errTxt = pro.StandardError.ReadToEnd();
                pro.WaitForExit(ProcessLaunchMaxWaittime);
                ret = true;
            }
            catch (System.Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("{0} - Failed, Exception: {1}", NameForLogging, e.Message);
                }
                ErrorMessage = e.Message;
            }

            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("{0}: Completed.", NameForLogging);
            }
            return ret;

        }

        /// <summary>
        /// Tries a normal stop through ServiceUtil. Only if that throws does it log and kill
        /// processes by name, and no kill happens when ProcessName is null or empty.
        /// </summary>
        private static void StopServiceForced(String ServiceName, bool WaitforStop, TimeSpan TimeoutValue, String ProcessName)
        {
            try
            {
                ServiceUtil.StopService(ServiceName, WaitforStop, TimeoutValue);
            }
            catch (System.Exception e)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.WarnFormat("StopServiceForced : {0} Exception caught: {1}", ServiceName, e);
                }
                if (!String.IsNullOrEmpty(ProcessName))
                {
                    RCUtil.KillProcess(ProcessName);
                }
            }
        }

        /// <summary>
        /// The web service is always stopped, VNC only when IsWinRDPBased is set. Telnet is always
        /// attempted whatever IsTelnetBased says, but with no kill fallback because its process
        /// name is null.
        /// </summary>
        private static void StopNRMServices()
        {
            StopServiceForced(RSM_WEB_SERVICE_NAME, true, TimeSpan_2_Min, RSM_WEB_SERVICE_NAME);
            // Fix for issue SO-63089
            if (IsWinRDPBased)
            {
                StopServiceForced(VNC_SERVICE_NAME, true, TimeSpan_2_Min, WINRDP_PROC_NAME);
            }
            StopServiceForced(TELNET_SERVICE_NAME, true, TimeSpan_2_Min, null);
        }

        /// <summary>
        /// Returns true when at least one process with the form's name exists, and logs a warning
        /// otherwise.
        /// </summary>
        private static bool CheckRSMWinFormRunning()
        {
            Process[] processlist = Process.GetProcessesByName(RSM_WINFORM_PROC_NAME);
            if (processlist.Length == 0)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.WarnFormat("CheckRSMWinFormRunning - did not find an instance of {0} running", RSM_WINFORM_PROC_NAME);
                }
                return false;
            }

            return true;

        }

        /// <summary>
        /// Kills by process name without stopping services; UnInstall calls this after the GAC
        /// removal and before deleting the service.
        /// </summary>
        private void KillAllProcess()
        {
            RCUtil.KillProcess(RSM_WEB_SERVICE_NAME);
            RCUtil.KillProcess(RSM_WINFORM_PROC_NAME);
            RCUtil.KillProcess(WINRDP_PROC_NAME);
        }

        /// <summary>
        /// Runs the .NET 4 bootstrapper from the CACHE folder under the appliance base directory.
        /// It keeps the result in InstallReturnInfo for RSMRebootHandler and turns the exit code
        /// into a pass/fail plus a message.
        /// </summary>
        private bool DotNetInstall(out String retMessage)
        {
            bool ret = true;
            retMessage = null;

            DotNet4Install netInstall = new DotNet4Install(new DirectoryInfo(Utility.ApplianceBaseDirectory + DOTNET4BOOTSTRAP_PATH), true);
            InstallReturnInfo = netInstall.Install();
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("Net4InstallerProcessReturnInfo::ExitCode: {0}, Message:{1}", InstallReturnInfo.ExitCode, InstallReturnInfo.ExitMessage);
            }
            retMessage = InstallReturnInfo.ExitMessage;
            // 0 means success and 999 means the runtime is already installed, as noted in the
            // code. 3010 means success with a restart needed. A negative code means the installer
            // process itself could not be run, and any other positive code is a failure.
            if (InstallReturnInfo.ExitCode == 0 || InstallReturnInfo.ExitCode == 999 || InstallReturnInfo.ExitCode == Keys.MSI_EXIT_SUCCESS_REBOOT_REQUIRED) //0=Success, 999= Already Installed, 3010=Success, restart required
            {
                ret = true;
            }
            else if (InstallReturnInfo.ExitCode < 0)
            {
                //we failed to start the installer Or some Net4Installer Process handling error
                retMessage = retMessage + InstallReturnInfo.ErrorOutput;
                ret = false;
            }
            else
            {
                //installer exited with non zero, so it failed
                String AddisionalInfo = null;
                // Trimmed stderr is preferred; stdout is used only when stderr is empty. For
                // example, exit code 1603 with empty stderr and stdout "disk full" yields
                // "<ExitMessage> AddtionalInfo:disk full".
                if (!String.IsNullOrEmpty(InstallReturnInfo.ErrorOutput))
                {
                    AddisionalInfo = InstallReturnInfo.ErrorOutput.Trim();
                }
                if (String.IsNullOrEmpty(AddisionalInfo) && !String.IsNullOrEmpty(InstallReturnInfo.StandartOutput))
                {
                    AddisionalInfo = InstallReturnInfo.StandartOutput.Trim();
                }
                if (!String.IsNullOrEmpty(AddisionalInfo))
                {
                    retMessage = retMessage + " AddtionalInfo:" + AddisionalInfo;
                }
                ret = false;
            }

            if (!String.IsNullOrEmpty(retMessage))
            {
                // Strips that success phrase and then keeps at most the first 255 characters, so a
                // 300-character message is cut at index 255.
                retMessage = retMessage.Replace("This message indicates success.", "");
                if (retMessage.Length > 255)//db restriction
                {
                    retMessage = retMessage.Remove(255);
                }
            }

            return ret;
        }

        private static void InitPaths()
        {
            // The framework folder is a fixed v4.0.30319 path reached from the System folder
            // through its parent. InstallUtil is expected there, so the .NET 4 install must come
            // before service registration.
            m_ProgramFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            m_FrameworkFilePath = System.Environment.GetFolderPath(Environment.SpecialFolder.System)
                                  + "\\..\\Microsoft.NET\\Framework\\v4.0.30319\\";
            // Every other path below is built on this install location, so it must be set first.
            m_InstallLocationPath = Utility.ApplianceBaseDirectory + INSTALLLOCATIONSUFFIX;
            m_InstallUtilPath = m_FrameworkFilePath + INSTALLUTILEXECUTABLE;
            m_RSMWinServicePath = m_InstallLocationPath + RSMWINSERVICEEXESUFFIX;
            m_VNCPath = m_InstallLocationPath + VNCINSTALLER;
            // For Telnet Plugin.
            m_TelnetInstallerPath = m_InstallLocationPath + TELNETINSTALLER;
        }

        /// <summary>
        /// Creates the install folder and unpacks the archive over it. A directory-creation error
        /// is recorded in Message but does not stop extraction. Only extraction decides the result,
        /// so a true return can still carry that earlier message.
        /// </summary>
        private bool ExtractFiles(out String Message)
        {
            bool ret = false;
            Message = null;
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("ExtractFiles: Started....");
            }

            Console.WriteLine("ExtractFiles: Started....");
            try
            {
                Directory.CreateDirectory(m_InstallLocationPath);
            }
            catch (System.Exception e)
            {
                Message = e.Message;
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("ExtractFiles: Create directory {0} failed. Exception: {1}", m_InstallLocationPath, e);
                }
            }

            try
            {
                ZipFile zip = new ZipFile(RSMWINSERVICESETUPZIP);
                // Files are unpacked into the parent of the install location. The archive's
                // entries therefore need a top-level NRM folder for RSMWebHost.dll and
                // RSMWinService.exe to land where the later steps look. Existing files are
                // replaced without prompting, so a reinstall overwrites the previous copy.
                zip.ExtractAll(m_InstallLocationPath + "\\..", ExtractExistingFileAction.OverwriteSilently);
                ret = true;
            }
            catch (System.Exception e)
            {
                Message = e.Message;
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("ExtractFiles: Extract files failed. Exception: {0}", e);
                }
            }
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("ExtractFiles: Completed.");
            }
            Console.WriteLine("ExtractFiles: Completed....");
            return ret;
        }
        /// <summary>
        /// Uses the EnterpriseServices Publish helper to put the extracted RSMWebHost.dll into the
        /// GAC; any exception gives false with its message.
        /// </summary>
        private static bool RegisterWebDevInGAC(out String ErrorMessage)
        {
            ErrorMessage = null;
            bool ret = false;
            Console.WriteLine("Register RSMWebHost.dll to GAC - Started");
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("Register RSMWebHost.dll to GAC - Started");
            }

            try
            {
                System.EnterpriseServices.Internal.Publish publishObj = new System.EnterpriseServices.Internal.Publish();
                publishObj.GacInstall(m_InstallLocationPath + WEBHOSTDLLSUFFIX);
                ret = true;
            }
            catch (System.Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("Register RSMWebHost.dll to GAC - Failed: {0}", e);
                }
                ErrorMessage = e.Message;
            }
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("Register RSMWebHost.dll to GAC - Completed");
            }
            Console.WriteLine("Register RSMWebHost.dll to GAC - Completed");
            return ret;
        }

        /// <summary>
        /// The reverse of RegisterWebDevInGAC. Failures are only logged, so UnInstall carries on
        /// with the remaining steps.
        /// </summary>
        private void UnRegisterWebDevInGAC()
        {
            Console.WriteLine("UnRegister RSMWebHost.dll from GAC - Started");
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("UnRegister RSMWebHost.dll from GAC - Started");
            }

            try
            {
                System.EnterpriseServices.Internal.Publish publishObj = new System.EnterpriseServices.Internal.Publish();
                publishObj.GacRemove(m_InstallLocationPath + WEBHOSTDLLSUFFIX);
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("UnRegister RSMWebHost.dll in path: " + m_InstallLocationPath + WEBHOSTDLLSUFFIX);
                }
            }
            catch (System.Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("UnRegister RSMWebHost.dll from GAC - Failed: {0}", e);
                }
            }
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("UnRegister RSMWebHost.dll from GAC - Completed");
            }
            Console.WriteLine("UnRegister RSMWebHost.dll to GAC - Completed");
        }

        /// <summary>
        /// Removes any existing service first so InstallUtil registers a fresh one. The result is
        /// only whether InstallUtil could be launched, and the description is written either way.
        /// </summary>
        private bool RegisterWinService(out String ErrorMessage)
        {
            ErrorMessage = null;
            bool ret = true;
            Console.WriteLine("Register RSMWEBServer Service - Started");
            DeleteWinService();
            // With DoubleQuote true and no options, InstallUtil receives the quoted service
            // executable path as its only argument.
            ret = ProcessLaunchHelper(m_InstallUtilPath, m_RSMWinServicePath, null, "RegisterWinService", out ErrorMessage, true);
            SetServiceDescription(RSM_WEB_SERVICE_NAME);
            Console.WriteLine("Register RSMWEBServer Service - Completed");
            return ret;
        }

        /// <summary>
        /// Runs InstallUtil with /u and the quoted service path only when the service is present;
        /// the launch error is discarded.
        /// </summary>
        private void DeleteWinService()
        {
            String errorMsg = null; ;

            //Check if service exists to uninstall it......
            if (ServiceUtil.ServiceExists(RSM_WEB_SERVICE_NAME))
            {
                ProcessLaunchHelper(m_InstallUtilPath, m_RSMWinServicePath, "/u", "DeleteWinService", out errorMsg, true);
            }
        }


        /// <summary>
        /// Writes the Description value under the service's key in
        /// HKLM\System\CurrentControlSet\Services. A false return or an exception is logged and
        /// never propagated.
        /// </summary>
        private static void SetServiceDescription(String serviceName)
        {
            try
            {
                if (!RegistryUtil.SetRegistryValue(RegistryUtil.Hive.LocalMachine,
                        "System\\CurrentControlSet\\Services\\" + serviceName,
                        "Description",
                        "This service provides web services for the Fabrikam Remote Support Manager."))
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error(" SetServiceDescription(): Failed to set description for the RSMWebServer service.");
                    }
                }

            }
            catch (System.Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("SetServiceDescription(): Failed to set description for the RSMWebServer service. Exception: {0}", e);
                }
            }
        }

        private static void StartRSMWebService()
        {
            ServiceUtil.StartServiceForceSetting(RSM_WEB_SERVICE_NAME, false, TimeSpan_2_Min, null, true);
        }

        /// <summary>
        /// Registers services to run in Safe Mode with Networking: seclogon and the web service
        /// always, VNC and Telnet only when their flags are set. One try block covers all calls, so
        /// an exception on the web service skips seclogon and Telnet.
        /// </summary>
        private static void AddSafeBootOptions()
        {
            try
            {
                if (IsWinRDPBased)
                    RegistryUtil.AddServiceToSafeBootWithNetwork(VNC_SERVICE_NAME);

                RegistryUtil.AddServiceToSafeBootWithNetwork(RSM_WEB_SERVICE_NAME);
                RegistryUtil.AddServiceToSafeBootWithNetwork(SECLOGON_SERVICE_NAME);
                //Added fto add Telnet service to Safe Mode.
                if (IsTelnetBased)
                {
                    RegistryUtil.AddServiceToSafeBootWithNetwork(TELNET_SERVICE_NAME);
                }
            }
            catch (Exception ex)
            {
                String msg = String.Format("AddSafeBootOptions failed. Exception: {0}", ex);
                logger.Warn(msg);
                Console.WriteLine(msg);
            }
        }

        /// <summary>
        /// Removes all four entries whatever the flags say. As in AddSafeBootOptions, the first
        /// exception skips the removals after it.
        /// </summary>
        private static void RemoveSafeBootOptions()
        {
            try
            {
                RegistryUtil.RemoveServiceFromSafeBootWithNetwork(VNC_SERVICE_NAME);
                RegistryUtil.RemoveServiceFromSafeBootWithNetwork(RSM_WEB_SERVICE_NAME);
                RegistryUtil.RemoveServiceFromSafeBootWithNetwork(SECLOGON_SERVICE_NAME);

                RegistryUtil.RemoveServiceFromSafeBootWithNetwork(TELNET_SERVICE_NAME);
            }
            catch (Exception ex)
            {
                String msg = String.Format("RemoveSafeBootOptions failed. Exception: {0}", ex);
                if (logger.IsDebugEnabled)
                {
                    logger.Debug(msg);
                }
                Console.WriteLine(msg);
            }
        }

        /// <summary>
        /// Returns true at once when VNC is not in use, and only registers when the service is
        /// absent. Both branches return true, so a VNC problem never stops Install; any launch
        /// error is still passed back through ErrorMessage.
        /// </summary>
        private bool RegisterVNCService(out String ErrorMessage, Boolean ApplyConfig)
        {
            ErrorMessage = null;

            if (!IsWinRDPBased)
            {
                return true;
            }

            bool ret = false;
            Console.WriteLine("RegisterVNCService- Started");

            if (!ServiceUtil.ServiceExists(VNC_SERVICE_NAME))
            {
                if (Utility.IsVistaAndAbove())
                {
                    // ExecuteVNCCmd may call TurnOffTheLights when ApplyConfig is true, which
                    // stops the newly registered service and clears LightsOn.
                    ExecuteVNCCmd(VNCSERVICE_REGISTERCMD_Vista, out ErrorMessage, ApplyConfig);
                }
                else
                {
                    ExecuteVNCCmd(VNCSERVICE_REGISTERCMD_preVista, out ErrorMessage, ApplyConfig);
                }

                Thread.Sleep(0);
                // Runs after registration so the startup setting is applied to the service the
                // command just created.
                ServiceUtil.SetServiceStartupType(VNC_SERVICE_NAME, false);
                ret = true;
            }
            else
                ret = true;
            Console.WriteLine("RegisterVNCService- Completed");
            return ret;

        }

        /// <summary>
        /// Stops the service, with the winrdp kill fallback, before running the unregister switch.
        /// Nothing runs when the service is not registered.
        /// </summary>
        private void UnRegisterVNCService()
        {
            Console.WriteLine("UnRegisterVNCService - Started");
            String ErrorMessage = null;
            if (ServiceUtil.ServiceExists(VNC_SERVICE_NAME))
            {
                StopNRMVNCService();

                if (Utility.IsVistaAndAbove())
                {
                    ExecuteVNCCmd(VNCSERVICE_UNREGISTERCMD_Vista, out ErrorMessage, false);
                }
                else
                {
                    ExecuteVNCCmd(VNCSERVICE_UNREGISTERCMD_preVista, out ErrorMessage, false);
                }
            }
            Console.WriteLine("UnRegisterVNCService - Completed.");
        }

        /// <summary>
        /// Launches the VNC executable with the switch as the raw argument string. After a
        /// successful launch with ApplyConfig set it calls TurnOffTheLights. The return value is
        /// true whether or not the launch worked.
        /// </summary>
        private bool ExecuteVNCCmd(String CommandOptions, out String ErrorMessage, Boolean ApplyConfig)
        {
            ErrorMessage = null;
            //I am making DoubleQuote = false. Because VNCCommand expects 1 UnQuoted Argument.If quoted it fails
            if (ProcessLaunchHelper(m_VNCPath, CommandOptions, null, "ExecuteVNCCmd", out ErrorMessage, false))
            {
                if (ApplyConfig)
                {
                    TurnOffTheLights();
                }
            }
            return true;
        }


        private static void StartNRMVNCService()
        {
            ServiceUtil.StartServiceForceSetting(VNC_SERVICE_NAME, false, TimeSpan_2_Min, null, false);
        }

        private static void StopNRMVNCService()
        {
            StopServiceForced(VNC_SERVICE_NAME, true, TimeSpan_2_Min, WINRDP_PROC_NAME);
        }

        /// <summary>
        /// Static and calls InitPaths itself, so it can run without an instance. It loads the
        /// settings file and indexes its groups by Name. It then applies the RCConfig values, the
        /// login block and the proxy block, and saves only if one of them changed. It returns true
        /// only when the file was saved; a missing file, bad XML or a duplicate group name ends in
        /// the catch with ErrorMessage set.
        /// </summary>
        public static bool ConfigureService(out String ErrorMessage)
        {
            InitPaths();
            bool wasUpdated = false;
            bool anyChanged = false;
            bool login = false;
            bool proxy = false; ;

            ErrorMessage = null;
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("ConfigureService - Started");
            }
            Console.WriteLine("ConfigureService - Started");
            String configFilePath = m_InstallLocationPath + RSMWINSERVICEEXECONFIGSUFFIX;

            try
            {
                // Get our XmlDocument ready for access.
                XmlDocument document = new XmlDocument();
                document.Load(configFilePath);

                // Status by traversal of resulting tree.
                XmlNode gotXmlNode = document.DocumentElement;
                XmlNodeList gotXmlNodeList = gotXmlNode.ChildNodes;

                Dictionary<String, XmlNode> configGroupMap = buildConfigGroupMap(gotXmlNodeList);
                Dictionary<String, Dictionary<String, String>> newSettings = RCConfigToRSMConfigFormat();

                // The three results are held in separate variables, so every detector runs and
                // updates the document even when an earlier one already found a change.
                anyChanged = ReplaceAllConfigSettings(configGroupMap, newSettings);
                login = DetectDeviceCredentialChange(document, configGroupMap);
                proxy = DetectProxyChange(document, configGroupMap);

                // Saving only on a real difference lets ApplyConfigAndServiceCheck and
                // NRMFirstTunnelWarmup restart services only when settings actually moved.
                if (anyChanged || proxy || login)
                {
                    document.Save(configFilePath);
                    wasUpdated = true;
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("ConfigureService - Failed: {0}", e);
                }
                ErrorMessage = e.Message;
            }

            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("ConfigureService - Completed");
            }
            Console.WriteLine("ConfigureService - Completed" + ErrorMessage);
            return wasUpdated;
        }

        /// <summary>
        /// Sets the proxy setting in XML if it has changed.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="configGroupMap"></param>
        /// <returns>True if any changed.</returns>
        private static bool DetectProxyChange(XmlDocument config, Dictionary<String, XmlNode> configGroupMap)
        {
            try
            {
                //Make updates only if NRM version is 9.0.0.135+
                String NRMVersion = RCUtil.GetNRMVersionAsString();
                String[] vs = NRMVersion.Split(Convert.ToChar('.'));
                int buildNumber = int.Parse(vs[vs.Length - 1]);
                if (buildNumber < 135)
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("No proxy detection because version {0} is < 135", buildNumber);
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("Unable to detect RSM version, Error: {0}", e.Message);
                }
            }

            // Missing proxy values become empty strings, so a cleared setting is written to the
            // file instead of leaving the old value in place.
            String nrmProxy = ServerConfig.Instance.Proxy;
            String nrmProxyUsername = CredentialsConfig.Instance.ProxyUserName;
            String nrmProxyPassword = CredentialsConfig.Instance.ProxyPassword;
            if (String.IsNullOrEmpty(nrmProxy))
                nrmProxy = String.Empty;
            if (String.IsNullOrEmpty(nrmProxyUsername))
                nrmProxyUsername = String.Empty;
            if (String.IsNullOrEmpty(nrmProxyPassword))
                nrmProxyPassword = String.Empty;

            bool proxy = false;
            Dictionary<String, String> proxyDict = new Dictionary<String, String>();
            proxyDict.Add("Proxy", nrmProxy);
            proxyDict.Add("ProxyUserName", nrmProxyUsername);
            proxyDict.Add("ProxyPassword", nrmProxyPassword);

            XmlNode loginNode = null;
            // The values go into the group named "Proxy", and only ProxyPassword is compared and
            // stored encrypted. Without that group nothing changes and the result is false.
            configGroupMap.TryGetValue("Proxy", out loginNode);
            if (loginNode != null)
            {
                proxy = ReplaceConfigSettings(loginNode, proxyDict, "ProxyPassword");
            }

            return proxy;
        }

        /// <summary>
        /// Reverses Encrypt: Base64 decode, DPAPI Unprotect in machine scope with the entropy, then
        /// bytes to text with Encoding.Default. Null or empty input is returned unchanged. Text
        /// protected on another machine throws, which ends ConfigureService in its catch.
        /// </summary>
        private static String Decrypt(string data)
        {
            if (!String.IsNullOrEmpty(data))
            {
                byte[] inputBytes = Convert.FromBase64String(data);
                byte[] decryptedDAta = ProtectedData.Unprotect(inputBytes, Encoding.Default.GetBytes(EncryptionKey), DataProtectionScope.LocalMachine);
                return (Encoding.Default.GetString(decryptedDAta));
            }
            else
                return data;
        }
        /// <summary>
        /// Text goes to bytes with Encoding.Default, through DPAPI Protect in LocalMachine scope,
        /// then to Base64; null or empty input is returned as is.
        /// </summary>
        private static String Encrypt(string decryptedString)
        {
            if (!String.IsNullOrEmpty(decryptedString))
            {
                byte[] inputBytes = Encoding.Default.GetBytes(decryptedString);
                byte[] encryptedData = ProtectedData.Protect(inputBytes, Encoding.Default.GetBytes(EncryptionKey), DataProtectionScope.LocalMachine);
                return (Convert.ToBase64String(encryptedData));
            }
            else
                return decryptedString;

        }

        /// <summary>
        /// Without auto-login the group receives Active=Yes and empty Username, Password and
        /// Domain. With auto-login it receives Active=No plus the stored credentials. An empty
        /// auto-login username returns false before the XML is touched.
        /// </summary>
        private static bool DetectDeviceCredentialChange(XmlDocument config, Dictionary<String, XmlNode> configGroupMap)
        {
            String nrmLoginUsername = String.Empty;
            String nrmloginNodePassword = String.Empty;
            String nrmLoginDomain = String.Empty;
            String nrmLoginRequired = "Yes";
            if (RCConfig.Instance.RSMAutoLogin)
            {
                nrmLoginRequired = "No";
                nrmLoginUsername = RCConfig.Instance.RSMLoginUsername;
                if (!String.IsNullOrEmpty(nrmLoginUsername))
                {
                    if (nrmLoginUsername.Contains(BACKSLASH))
                    {
                        String[] splittedDomainUser = nrmLoginUsername.Split(SPLIT_STR);
                        nrmLoginDomain = splittedDomainUser[0];
                        nrmLoginUsername = splittedDomainUser[1];
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("ConfigureService: Found username: {0}", splittedDomainUser[1]);
                        }
                    }
                }
                else
                    return false;
                nrmloginNodePassword = RCConfig.Instance.RSMLoginPassword;
            }
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("ConfigureService: Login Required: {0}", nrmLoginRequired);
            }

            bool login = false;
            Dictionary<String, String> loginDictionary = new Dictionary<String, String>();
            loginDictionary.Add("Active", nrmLoginRequired);
            if (nrmLoginUsername != null) { loginDictionary.Add("Username", nrmLoginUsername); }
            // A null RSMLoginPassword leaves out the Password key, so the stored password entry is
            // not touched.
            if (nrmloginNodePassword != null) { loginDictionary.Add("Password", nrmloginNodePassword); }
            if (nrmLoginDomain != null) { loginDictionary.Add("Domain", nrmLoginDomain); }
            XmlNode loginNode = null;
            configGroupMap.TryGetValue("Login", out loginNode);
            if (loginNode != null)
            {
                // The values go into the group named "Login", with only Password handled in
                // encrypted form.
                login = ReplaceConfigSettings(loginNode, loginDictionary, "Password");
            }

            return login;
        }

        /// <summary>
        /// Walks the groups present in the file and updates only those that also have an entry in
        /// newSettings; other groups are left as they are.
        /// </summary>
        private static bool ReplaceAllConfigSettings(Dictionary<String, XmlNode> configGroupMap, Dictionary<String, Dictionary<String, String>> newSettings)
        {
            bool anyChanged = false;

            foreach (String key in configGroupMap.Keys)
            {
                Dictionary<String, String> dict = new Dictionary<String, String>();
                if (newSettings.TryGetValue(key, out dict))
                {
                    XmlNode dictNodeList = null;
                    configGroupMap.TryGetValue(key, out dictNodeList);
                    if (dictNodeList != null)
                    {
                        // The call comes before the || so it runs for every group, even after an
                        // earlier group has already set anyChanged.
                        anyChanged = ReplaceConfigSettings(dictNodeList, dict) || anyChanged;
                    }
                }
            }

            return anyChanged;
        }

        /// <summary>
        /// Indexes each top-level child element by its Name attribute and skips children that lack
        /// one. A repeated Name makes Dictionary.Add throw. A comment or text node has null
        /// Attributes, which also throws, so the root should hold only element children.
        /// </summary>
        private static Dictionary<String, XmlNode> buildConfigGroupMap(XmlNodeList groupedSettings)
        {
            Dictionary<String, XmlNode> results = new Dictionary<String, XmlNode>();
            foreach (XmlNode result in groupedSettings)
            {
                foreach (XmlAttribute attr in result.Attributes)
                {
                    if (attr.Name == "Name")
                    {
                        results.Add(attr.Value.ToString(), result);
                    }
                }
            }
            return results;
        }

        private static Dictionary<String, String> configNVPairs(XmlNode configNode)
        {
            // This is  not used
            foreach (XmlNode configResult in configNode)
            {
                foreach (XmlAttribute attr in configResult.Attributes)
                {
                    if (attr.Name == "Key")
                    {
                        String key = attr.Value.ToString();
                    }
                    else if (attr.Name == "Value")
                    {
                        String value = attr.Value.ToString();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Every key passed through this overload is a non-empty name, so none matches the
        /// encrypted-key name and all are compared as plain text.
        /// </summary>
        private static bool ReplaceConfigSettings(XmlNode savedSettings, Dictionary<String, String> newSettings)
        {
            return ReplaceConfigSettings(savedSettings, newSettings, String.Empty);
        }

        /// <summary>
        /// For each new key, scans every child entry for a Key attribute equal to it and overwrites
        /// the Value attribute when it differs. Keys with no matching entry are ignored, since no
        /// new entries are created. Every entry with a matching key is updated, and a matching
        /// entry needs a Value attribute. Returns true if any value was rewritten.
        /// </summary>
        private static bool ReplaceConfigSettings(XmlNode savedSettings, Dictionary<String, String> newSettings, String encryptedKeyName)
        {
            bool changed = false;

            foreach (String key in newSettings.Keys)
            {
                foreach (XmlNode node in savedSettings.ChildNodes)
                {
                    XmlAttribute keyAttribute = null;
                    XmlAttribute valueAttribute = null; // optional, but likely
                    foreach (XmlAttribute attr in node.Attributes)
                    {
                        if (attr.Name == "Key") { keyAttribute = attr; }
                        else if (attr.Name == "Value") { valueAttribute = attr; }
                        else if (attr.Name == "Type") { String typeAttribute = attr.Value.ToString(); }; // not used, but maybe in future we will skip non strings since they are lists or datasets
                    }

                    if ((keyAttribute != null) && (keyAttribute.Value == key))
                    {
                        String newValue;
                        newSettings.TryGetValue(key, out newValue);
                        if (key != encryptedKeyName)
                        {
                            if (valueAttribute.Value != newValue)
                            {
                                if (logger.IsInfoEnabled)
                                {
                                    logger.InfoFormat("NRM Configuration Change - Updating value of [{0}] from [{1}] to [{2}]", keyAttribute.Value, valueAttribute.Value, newValue);
                                }
                                valueAttribute.Value = newValue;
                                changed = true;
                            }
                        }
                        else
                        {
                            // For the encrypted key, the stored text is decrypted and compared in
                            // plain form. The new value is encrypted only on a difference, so an
                            // unchanged password does not rewrite the file, because DPAPI output
                            // differs from call to call.
                            if (valueAttribute.Value == null)
                            {
                                valueAttribute.Value = Encrypt(newValue);
                                changed = true;
                            }
                            else
                            {
                                // An empty stored value passes through Decrypt unchanged, so an
                                // empty entry compared with a non-empty new password counts as a
                                // change.
                                String existingValue = Decrypt(valueAttribute.Value);
                                if (existingValue != newValue)
                                {
                                    if (logger.IsInfoEnabled)
                                    {
                                        logger.InfoFormat("NRM Configuration Change - Updating value of [{0}] ", keyAttribute.Value);
                                    }
                                    valueAttribute.Value = Encrypt(newValue);
                                    changed = true;
                                }
                            }
                        }

                    }
                }
            }

            return changed;
        }
        /// <summary>
        /// Maps group names to key/value sets for ReplaceAllConfigSettings: "RemoteControl" for the
        /// session options and "RSMWinServiceSetting" for the port. Active uses "Yes"/"No", while
        /// the other flags use bool.ToString, so they are written as "True"/"False".
        /// </summary>
        public static Dictionary<String, Dictionary<String, String>> RCConfigToRSMConfigFormat()
        {

            Dictionary<String, Dictionary<String, String>> settings = new Dictionary<String, Dictionary<String, String>>();

            Dictionary<String, String> rcSettings = new Dictionary<String, String>();
            if (RCConfig.Instance.RSMEnabled)
            {
                rcSettings.Add("Active", "Yes");
            }
            else
            {
                rcSettings.Add("Active", "No");
            }
            rcSettings.Add("DisableWallpaper", RCConfig.Instance.RSM_DisableWallpaper.ToString());
            rcSettings.Add("AskPermissionFromuser", RCConfig.Instance.RSM_AskPermissionFromUser.ToString());
            rcSettings.Add("AllowRCAfterWarningTimeout", RCConfig.Instance.RSM_AllowRCAfterWarningTimeout.ToString());
            rcSettings.Add("DisplayNotification", RCConfig.Instance.RSM_DisplayNotification.ToString());
            rcSettings.Add("FullCtrlBypassUsrPermission", RCConfig.Instance.RSM_DoNotAskPermission.ToString());
            rcSettings.Add("WarningText", RCConfig.Instance.RSM_WarningText.ToString());
            rcSettings.Add("WarningDuration", RCConfig.Instance.RSM_WarningDuration.ToString());
            settings.Add("RemoteControl", rcSettings);

            Dictionary<String, String> winSettings = new Dictionary<String, String>();
            winSettings.Add("TargetRSMPort", RCConfig.Instance.RSM_TargetPort.ToString());
            settings.Add("RSMWinServiceSetting", winSettings);

            return settings;
        }

        /// <summary>
        /// Restarts the services only when ConfigureService actually saved a change, and then
        /// returns true. It returns false both on error, which is logged, and when nothing
        /// differed.
        /// </summary>
        public static bool ApplyConfigAndServiceCheck()
        {
            String ErrorMessage = null;
            if (ConfigureService(out ErrorMessage))
            {
                ReStartNRMServices();
                return true;
            }
            else
            {
                if (null != ErrorMessage && logger.IsErrorEnabled)
                {
                    logger.Error("ApplyConfigAndServiceCheck(): Exception:" + ErrorMessage);
                }
            }
            return false;
        }
        // Added for Telnet support.
        private bool ExecuteTelnetInstallCmd(String CommandOptions, out String ErrorMessage)
        {
            // Skipped when Telnet is not in use or the service already exists. After the installer
            // runs, the service is stopped and set to manual start, so it runs only when started
            // on purpose. Errors are logged, and the result is always true.
            ErrorMessage = null;
            if (!IsTelnetBased)
            {
                return true;
            }
            if (!ServiceUtil.ServiceExists(TELNET_SERVICE_NAME))
            {
                try
                {
                    ProcessLauncher pLauncher = new ProcessLauncher();
                    ProcessLauncher.ProcessExecutionResult pResult = pLauncher.LaunchProcess(m_TelnetInstallerPath, CommandOptions, 1800, logger);
                    if (pResult.ExitCode != 0 || logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("Telnet server installation exitcode = {0}", pResult.ExitCode);
                    }
                    ServiceUtil.StopService(TELNET_SERVICE_NAME, false, TimeSpan_2_Min);
                    ServiceUtil.SetManualStart(TELNET_SERVICE_NAME);

                }
                catch (Exception ex)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("ExecuteTelnetInstallCmd() Failed. Exception:{0}", ex);
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Polls every 10 seconds while the separate VNC install is running, with no upper bound,
        /// and only then runs Install. Reboot handling happens only after a successful Install.
        /// Exceptions are logged and give false.
        /// </summary>
        public bool InstallNRM(out String Message)
        {
            while (VNCInterface.VNCIsInstalling)
            {
                Thread.Sleep(1000 * 10);
            }
            bool result = false;
            Message = null;

            try
            {
                if (Install(out Message))
                {
                    RSMRebootHandler();
                    result = true;
                }
            }
            catch (Exception e)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Exception caught:", e);
                }
            }
            return result;
        }

        /// <summary>
        /// A restart is needed only when the recorded .NET installer exit code is the
        /// product-uninstalled or the success-reboot-required code. If either appliance reboot flag
        /// is set, the reboot is requested ASAP through SetReboot; otherwise it is only recorded as
        /// pending.
        /// </summary>
        private void RSMRebootHandler()
        {
            if (logger.IsDebugEnabled)
                logger.Debug("RSMRebootHandler - begin");

            try
            {
                if (logger.IsWarnEnabled)
                {
                    logger.WarnFormat("RSMRebootHandler -  RemoteSupportManagerReboot={0}, RemoteSupportManagerUpgradeReboot={1}"
                        , ApplianceConfig.Instance.RemoteSupportManagerReboot
                        , ApplianceConfig.Instance.RemoteSupportManagerUpgradeReboot);
                }

                bool isRestartNeeded = false;
                if (InstallReturnInfo != null)
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.WarnFormat("RSMRebootHandler - InstallReturnInfo.ExitCode={0}", InstallReturnInfo.ExitCode);
                    }
                    if (InstallReturnInfo.ExitCode == Keys.MSI_EXIT_PRODUCT_UNINSTALLED || InstallReturnInfo.ExitCode == Keys.MSI_EXIT_SUCCESS_REBOOT_REQUIRED)
                    {
                        isRestartNeeded = true;
                    }
                }

                if (isRestartNeeded)
                {
                    if (ApplianceConfig.Instance.RemoteSupportManagerReboot ||
                        ApplianceConfig.Instance.RemoteSupportManagerUpgradeReboot)
                    {
                        RebootManager.Instance.SetReboot(new RebootData(RebootDataType.RemoteSupportManager, RebootDataAction.ASAP));
                    }
                    else //default is planned reboot
                    {
                        RebootManager.Instance.SetPendingReboot(new RebootData(RebootDataType.RemoteSupportManager, RebootDataAction.ASAP));
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger != null && logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("Error occurred while RSMRebootHandler(): {0}", ex.Message);
                }
            }

            if (logger.IsDebugEnabled)
                logger.Debug("RSMRebootHandler - end");
        }

        public bool Install(out String Message)
        {
            // Defaults to applying the configuration during install.
            return Install(out Message, true);
        }

        /// <summary>
        /// Steps are chained with &amp;&amp; so each runs only after the one before succeeded.
        /// Message is overwritten by every step it reaches, so it holds the last step's text. For
        /// example, if ExtractFiles fails, Message holds its error, nothing is registered, and the
        /// services stopped at the start stay stopped.
        /// </summary>
        public bool Install(out String Message, Boolean ApplyConfig)
        {
            Message = null;
            InitPaths();
            StopNRMServices();
            if (DotNetInstall(out Message) &&
                ExtractFiles(out Message) &&
                Register_RSM_VNC_And_Configure(out Message, ApplyConfig) &&
                ExecuteTelnetInstallCmd(null, out Message))
            {
                // Starting services comes after every registration step, and safe-boot entries are
                // added last so they name services that now exist.
                StartAllNRMServices();
                AddSafeBootOptions();
                RCUtil.KillProcess("TelnetInstaller.exe");
                return true;
            }
            return false;
        }

        /// <summary>
        /// With ApplyConfig, the settings file is written once all three registrations pass.
        /// ConfigureService's result is ignored, so a configuration error still counts as success
        /// but leaves its text in Message. Without ApplyConfig, no settings are written and
        /// RegisterVNCService does not call TurnOffTheLights.
        /// </summary>
        private bool Register_RSM_VNC_And_Configure(out String Message, Boolean ApplyConfig)
        {
            if (ApplyConfig)
            {
                if (RegisterWebDevInGAC(out Message) &&
                RegisterWinService(out Message) &&
                RegisterVNCService(out Message, ApplyConfig)
            )
                {
                    ConfigureService(out Message);
                    return true;
                }
                return false;
            }
            else
                return RegisterWebDevInGAC(out Message) &&
                RegisterWinService(out Message) &&
                RegisterVNCService(out Message, ApplyConfig);
        }

        /// <summary>
        /// Wraps UnInstall and turns any escaping exception into a false result with the exception
        /// text in ReturnMessage.
        /// </summary>
        public bool UnInstallNRM(out String ReturnMessage)
        {
            bool result = false;
            ReturnMessage = null;
            try
            {
                if (UnInstall(out ReturnMessage))
                {
                    result = true;
                }

            }
            catch (Exception e)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Exception caught:", e);
                }
                ReturnMessage = e.Message;
            }

            return result;
        }

        /// <summary>
        /// Order: stop services, remove the GAC entry, kill leftover processes, delete the web
        /// service, unregister VNC, pause 30 seconds, delete the install folder, then remove the
        /// safe-boot entries. An exception skips the remaining steps and returns false.
        /// </summary>
        public bool UnInstall(out String ReturnMessage)
        {
            bool result = false;
            ReturnMessage = null;
            try
            {
                InitPaths();
                StopNRMServices();

                UnRegisterWebDevInGAC();
                KillAllProcess();
                DeleteWinService();
                UnRegisterVNCService();

                Thread.Sleep(30000);
                RCUtil.DeleteFolder(m_InstallLocationPath);
                RemoveSafeBootOptions();
                result = true;
            }
            catch (Exception e)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("UnInstall : Exception caught: {0}", e);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns false at the first failed check. The web service is always required, VNC only
        /// when WinRDP is in use and LightsOn is set, and Telnet only when Telnet is in use. An
        /// exception while querying Telnet also counts as not running.
        /// </summary>
        public static bool CheckAllNRMServicesRunning()
        {
            if (!ServiceUtil.IsRunning(RSM_WEB_SERVICE_NAME))
            {
                if (logger.IsWarnEnabled)
                {
                    logger.WarnFormat("CheckAllNRMServicesRunning - {0} not running", RSM_WEB_SERVICE_NAME);
                }
                return false;
            }
            if (IsWinRDPBased && LightsOn && (!ServiceUtil.IsRunning(VNC_SERVICE_NAME)))
            {
                if (logger.IsWarnEnabled)
                {
                    logger.WarnFormat("CheckAllNRMServicesRunning - {0} not running", VNC_SERVICE_NAME);
                }
                return false;
            }

            try
            {

                if (IsTelnetBased && (!ServiceUtil.IsRunning(TELNET_SERVICE_NAME)))
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.WarnFormat("CheckAllNRMServicesRunning - {0} not running", TELNET_SERVICE_NAME);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("CheckAllNRMServicesRunning - {0}", ex);
                }
                return false;
            }
            return true;

        }

        /// <summary>
        /// Starts VNC first, only when WinRDP is in use and LightsOn is set, and then the web
        /// service. Telnet is not started here.
        /// </summary>
        public static void StartAllNRMServices()
        {
            if (IsWinRDPBased && LightsOn)
                StartNRMVNCService();

            StartRSMWebService();

        }


        /// <summary>
        /// StopNRMServices also stops Telnet while StartAllNRMServices never starts it, so Telnet
        /// stays stopped after a restart.
        /// </summary>
        public static void ReStartNRMServices()
        {
            StopNRMServices();
            StartAllNRMServices();
        }

        /// <summary>
        /// LightsOn is set before the health check so the check and the start include the VNC
        /// service. Services are started only when something is found not running.
        /// </summary>
        public static void TurnOnTheLights()
        {
            if (IsWinRDPBased)
                VNCInterface.StopService();

            LightsOn = true;

            if (!CheckAllNRMServicesRunning())
                StartAllNRMServices();
        }

        /// <summary>
        /// Does nothing unless WinRDP is in use. Otherwise it clears LightsOn, stops the VNC
        /// service with the kill fallback, and starts the VNCInterface service again when RCConfig
        /// has VNC enabled.
        /// </summary>
        public static void TurnOffTheLights()
        {
            if (IsWinRDPBased)
            {
                LightsOn = false;

                StopNRMVNCService();
                if (RCConfig.Instance.VNCEnabled)
                {
                    VNCInterface.StartService();
                }
            }

        }

        /// <summary>
        /// Sets LightsOn and stops the VNCInterface service, then applies the configuration. A
        /// saved change restarts all services. When nothing changed or an error occurred, only the
        /// VNC service is stopped, with a 15-second limit and the kill fallback, and started again.
        /// A configuration error is logged at info level, not error.
        /// </summary>
        public static void NRMFirstTunnelWarmup()
        {
            if (logger.IsInfoEnabled)
                logger.Info("NRMFirstTunnelWarmup() - started");

            String errorMessage = null;
            LightsOn = true;
            if (IsWinRDPBased)
                VNCInterface.StopService();

            if (ConfigureService(out errorMessage))
            {
                ReStartNRMServices();
            }
            else
            {
                if (IsWinRDPBased)
                {
                    StopServiceForced(VNC_SERVICE_NAME, true, new TimeSpan(0, 0, 15), WINRDP_PROC_NAME);
                    ServiceUtil.StartService(VNC_SERVICE_NAME, false, TimeSpan_2_Min);
                }
            }

            if (null != errorMessage && logger.IsInfoEnabled)
            {
                logger.Info("NRMFirstTunnelWarmup(): Exception:" + errorMessage);
            }

            if (logger.IsInfoEnabled)
                logger.Info("NRMFirstTunnelWarmup() - completed");
        }

    }
}

/*
 * Collects operating system and network adapter data, either from a remote Windows host or from
 * the local machine. For a remote host, a small cmd.exe batch script runs there through the native
 * RemoteServiceInterface.dll; locally, the data comes from .NET APIs. GetOutputData writes the
 * script text to a local temporary file, asks GetRemoteDirs for the remote working paths, then
 * calls RunRemoteCmd with local paths for the output and exit-code files. The public methods then
 * read the local output file, parse it into string dictionaries and remove the three files with
 * DeleteTempraryFiles. The OS path tries a wmic CSV query first and falls back to ver; the network
 * path parses ipconfig /all text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
	/// RemoteExecutionWrapper provides ability to start cmd.exe scripts on the remote computer
	/// from the application on the local computer. Thd results of the scripts execution will be saved
	/// in the file on the remote computer. The file contents will be returned.
	/// for more information see tunnel package from extensibility
	/// </summary>
	/// 
	public class RemoteExecutionWrapper
    {
        ///   Batch file string to send data 
        ///   @echo off
        ///   wmic path Win32_OperatingSystem get OSType, Caption, Version, SerialNumber, ServicePackMajorVersion, ServicePackMinorVersion, CSDVersion, LastBootUpTime, InstallDate, LocalDateTime, OSProductSuite, OtherTypeDescription/format:csv
        ///   timeout 10 > nul
        ///   
        private const string batchFileStringWMI = "@echo off\r\nwmic path Win32_OperatingSystem get OSType, Caption, Version, SerialNumber, ServicePackMajorVersion, ServicePackMinorVersion, CSDVersion, LastBootUpTime, InstallDate, LocalDateTime, OSProductSuite, OtherTypeDescription/format:csv\r\ntimeout 10 > nul\r\n";
        /// <summary>
        /// Fallback script whose single line of ver output is split into an OS name and a bracketed
        /// version.
        /// </summary>
        private const string batchFileStringVer = "@echo off\r\nver\r\ntimeout 10 > nul\r\n";
        /// <summary>
        /// Its ipconfig /all text is parsed line by line by ExecuteNetworkDiscoveryScript.
        /// </summary>
        private const string batchFileStringNetwork = "@echo off\r\nipconfig /all\r\ntimeout 10 > nul\r\n";
        const string DOUBLE_QUOTE = "\"";
        const string SPACE = " ";
        /// <summary>
        /// The OS and network runs share one temp folder but use different batch, output and
        /// exit-code names, so their files do not overwrite each other.
        /// </summary>
        private const string batchfileOS = "takeos.bat";
        private const string batchfileNetwork = "takenetwork.bat";
        /// <summary>
        /// Labels are matched ignoring case. 'Ethernet adapter' must begin an untrimmed line to
        /// open a section; the other labels must begin a trimmed line inside a section.
        /// </summary>
        private const string ethernetAdaptorSection = "Ethernet adapter";
        /// <summary>
        /// Also used as the dictionary key under which the adapter description is stored.
        /// </summary>
        private const string description = "Description";
        private const string physicalAddress = "Physical Address";
        private const string ipv4 = "IPv4 Address";
        private const string dnsServer = "DNS Servers";
        private const string dhcpServer = "DHCP Server";
        #region ExportedMethods -- DOMAIN and password

        /// <summary>
        /// Runs an executable on the remote computer, copying the extra files there and collecting output and exit code files
        /// </summary>
        /// <param name="pwcServer">Remote computer name</param>
        /// <param name="pwcAdminUsername">Domain (or local computer) and user name for wlogin to remote computer</param>
        /// <param name="pwcAdminPassword">Password for user name</param>
        /// <returns>0 - success, not 0 - error code</returns>
        [DllImport("RemoteServiceInterface.dll", EntryPoint = "RunRemoteCmd", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern Int32 RunRemoteCmd(String pwcServer, String pLocalExeFile, 
            String pwcArguments, String pwcAdminUsername, String pwcAdminPassword, 
            String pwcEndUsername, String pwcEndPassword, 
            String pExtraFiles, String outputFile, String exitCodeFile, 
            String remoteNetworkDir, String remoteNativeDir, 
            Int32 iLogOptions, Int32 iTimeout, UInt32 flags);

        /// <summary>
        /// Returns remote directories that can be used during remote execution
        /// </summary>
        /// <param name="pwcServer">Remote computer name</param>
        /// <param name="pwcAdminUsername">Domain (or local computer) and user name for wlogin to remote computer</param>
        /// <param name="pwcAdminPassword">Password for user name</param>
        /// <param name="iLogOptions">Log options</param>
        /// <param name="remoteDirectoryNativePath">Buffer for returning native path</param>
        /// <param name="remoteDirectoryNetworkPath">Buffer for returning network path</param>
        /// <returns>0 - success, not 0 - error code</returns>
        [DllImport("RemoteServiceInterface.dll", EntryPoint = "GetRemoteDirs", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        static extern Int32 GetRemoteDirs(String pwcServer,
            String pwcAdminUsername, String pwcAdminPassword,
            Int32 iLogOptions,
            StringBuilder remoteDirectoryNativePath, StringBuilder remoteDirectoryNetworkPath
        );

        #endregion ExportedMethods

        /// <summary>
        /// Fills theOSData from the remote target. Returns true if at least one script run got 0
        /// back from GetOutputData. The dictionary is cleared before each parse, so on return it
        /// holds data from one source only: WMI columns, the ver fallback, or just the default
        /// ReportedOS. If the folder cannot be created, or both scripts fail, theOSData is left as
        /// passed in and false is returned.
        /// </summary>
        public static bool ExecuteOSDiscoveryScript(Dictionary<string, string> theOSData, string target, string domain_and_user, string password, AgentLog logger)
        {
            if (logger.IsDebugEnabled)
                logger.Debug("RemoteExecutionWrapper.ExecuteOSDiscoveryScript started");
            bool ret = false;
            // Local folder under the appliance base directory for the batch, output and exit-code
            // files; ExecuteNetworkDiscoveryScript uses the same folder.
            string currentTemp = Utility.ApplianceBaseDirectory + @"\temp\OSscript\";
            // create Batch File
            string extraFiles = currentTemp + batchfileOS;
            // output file
            string outputFile = currentTemp + @"output.txt";
            // exit code filr
            string exitCodeFile = currentTemp + @"exitcode.txt";
            // arguments
            string argument = "/C ";
            // The resulting argument is /C ""takeos.bat" ": the batch name in its own quotes,
            // wrapped in an outer quote pair. It names the batch file without a path.
            argument += DOUBLE_QUOTE + DOUBLE_QUOTE + batchfileOS + DOUBLE_QUOTE + SPACE + DOUBLE_QUOTE;
            // make directory for script
            if (!Directory.Exists(currentTemp))
            {
                try
                {
                    Directory.CreateDirectory(currentTemp);
                }
                catch (Exception e)
                {
                    if (logger.IsErrorEnabled)
                        logger.ErrorFormat("RemoteExecutionWrapper.ExecuteOSDiscoveryScript: Unable to create {0} directory. Exception: {1}", currentTemp, e.Message);
                    // ret is still false here, so discovery ends without touching theOSData.
                    return ret;
                }
            }

            // initial delete temporary files (if any)
            DeleteTempraryFiles(extraFiles, outputFile, exitCodeFile, currentTemp, "No batch file, initial delete (OS discovery)", logger);

            // try to get OS info using WMI queries (via cmd.exe and wmic.exe)
            if (GetOutputData(target, domain_and_user, password, batchFileStringWMI, extraFiles, argument, outputFile, exitCodeFile, logger) == 0)
            {
                // ret becomes true as soon as the WMI run succeeds, even if the output later
                // yields no usable field; the default ReportedOS step below depends on this.
                ret = true;
                // read lines and parse results
                StreamReader theOutputFile;
                string s;
                int n;

                try
                {
                    // n counts non-blank lines: the first is the CSV header and the second the
                    // value row. Blank lines, including any before the header, are skipped, and
                    // reading stops after the second.
                    n = 0;
                    // Clearing drops whatever the caller passed in, so the dictionary reflects
                    // this target only.
                    theOSData.Clear();
                    string theHeader = String.Empty;
                    string theValues = String.Empty;
                    // parse output, first line should be header, second - values
                    theOutputFile = new StreamReader(outputFile);
                    while ((s = theOutputFile.ReadLine()) != null)
                    {
                        s = s.Trim();
                        if (s.Length > 0)
                        {
                            if (theHeader.Length == 0)
                            {
                                n += 1;
                                theHeader = s;
                            }
                            else
                            {
                                theValues = s;
                                n += 1;
                            }
                        }
                        if (n >= 2)
                            break;
                    }
                    theOutputFile.Close();

                    // With fewer than two non-blank lines there is no value row and nothing is
                    // stored; the ver fallback then runs because ReportedOS is missing.
                    if (n == 2)
                    {
                        char[] charSeparator = new char[] { ',' };
                        string[] theVarArray = theHeader.Split(charSeparator);
                        // Columns are matched to values by position. For example, header
                        // A,Caption,B with values 1,X,2 stores A=1, ReportedOS=X, B=2.
                        string[] theVarValues = theValues.Split(charSeparator);
                        // second line should have the same number of values
                        if (theVarArray.Length != theVarValues.Length)
                        {
                            // A count mismatch stores nothing, which also leads to the ver
                            // fallback.
                            if (logger.IsErrorEnabled)
                                logger.ErrorFormat("RemoteExecutionWrapper.ExecuteOSDiscoveryScript: Wrong Win32_OperatingSystem query results from {0}.", target);
                        }
                        else
                        {
                            int i = 0;
                            foreach (var name in theVarArray)
                            {
                                // Caption and InstallDate are renamed, the three timestamp columns
                                // go through Utility.FormatTimeString, and any other column is
                                // stored under its own header name.
                                switch (name)
                                {
                                    case "Caption":
                                        {
                                            CimHelper.AddDataValue(theOSData, "ReportedOS", theVarValues[i]);
                                            break;
                                        }
                                    case "Manufacturer":
                                        {
                                            CimHelper.AddDataValue(theOSData, "Publisher", theVarValues[i]);
                                            break;
                                        }
                                    case "InstallDate":
                                        {
                                            CimHelper.AddDataValue(theOSData, "InstallationDate", Utility.FormatTimeString(theVarValues[i]));
                                            break;
                                        }
                                    case "LocalDateTime":
                                        {
                                            CimHelper.AddDataValue(theOSData, name, Utility.FormatTimeString(theVarValues[i]));
                                            break;
                                        }
                                    case "LastBootUpTime":
                                        {
                                            CimHelper.AddDataValue(theOSData, name, Utility.FormatTimeString(theVarValues[i]));
                                            break;
                                        }
                                    default:
                                        {
                                            CimHelper.AddDataValue(theOSData, name, theVarValues[i]);
                                            break;
                                        }
                                }

                                // i advances for every header name, so it stays aligned with
                                // theVarValues.
                                ++i;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A read or parse error is only logged. ret stays true, and fields added
                    // before the error remain unless the ver fallback clears them.
                    if (logger.IsErrorEnabled)
                        logger.ErrorFormat("RemoteExecutionWrapper.ExecuteOSDiscoveryScript: Unable to process {0} file. Exception: {1}", outputFile, e.Message);
                }

                // The local files are removed before the fallback writes new ones under the same
                // names.
                DeleteTempraryFiles(extraFiles, outputFile, exitCodeFile, currentTemp, "WMI batchfile", logger);
            }

            // if no OS info was retrieved, try version
            if (!theOSData.ContainsKey("ReportedOS") && GetOutputData(target, domain_and_user, password, batchFileStringVer, extraFiles, argument, outputFile, exitCodeFile, logger) == 0)
            {
                // read lines and parse results
                StreamReader theOutputFile;
                string s;
                int n;

                // The fallback runs only when WMI produced no ReportedOS; a successful run is
                // enough to make the result true.
                ret = true;
                try
                {
                    s = "";
                    // Partial WMI fields without ReportedOS are discarded, so the result never
                    // mixes the two sources.
                    theOSData.Clear();
                    // parse output, should be one line
                    theOutputFile = new StreamReader(outputFile);
                    while ((s = theOutputFile.ReadLine()) != null)
                    {
                        s = s.Trim();
                        n = s.IndexOf('[');
                        // Only lines with '[' after the first character are used. For X Y [Version
                        // 1.2.3]: the name is the text before '[' minus the character just before
                        // it, trimmed (X Y). Then the first word after '[' is skipped, and the
                        // text up to ']' (1.2.3) becomes Version.
                        if ((s.Length > 0) && (n > 0))
                        {
                            CimHelper.AddDataValue(theOSData, "ReportedOS", s.Substring(0, n - 1).Trim());
                            s = s.Substring(n + 1).Trim();
                            n = s.IndexOf(' ');
                            if (n > 0)
                            {
                                s = s.Substring(n + 1).Trim();
                                n = s.IndexOf(']');
                                if (n > 0)
                                {
                                    CimHelper.AddDataValue(theOSData, "Version", s.Substring(0, n).Trim());
                                }
                            }
                        }
                    }
                    theOutputFile.Close();
                }
                catch (Exception e)
                {
                    if (logger.IsErrorEnabled)
                        logger.ErrorFormat("RemoteExecutionWrapper.ExecuteOSDiscoveryScript: Unable to process {0} file. Exception: {1}", outputFile, e.Message);
                }
                // Removes the fallback's batch, output and exit-code files whether or not parsing
                // succeeded.
                DeleteTempraryFiles(extraFiles, outputFile, exitCodeFile, currentTemp, "Ver batchfile", logger);
            }

            // set default value
            if (ret && !theOSData.ContainsKey("ReportedOS"))
            {
                // Reached when a script ran but no OS name was parsed; other parsed fields are
                // dropped and only the generic name is kept.
                theOSData.Clear();
                CimHelper.AddDataValue(theOSData, "ReportedOS", "Microsoft Windows");
            }

            if (logger.IsDebugEnabled)
            {
                foreach (KeyValuePair<string, string> pair in theOSData)
                {
                    logger.DebugFormat("RemoteExecutionWrapper.ExecuteOSDiscoveryScript result: {0}:{1}", pair.Key, pair.Value);
                }
            }
            if (logger.IsDebugEnabled)
                logger.Debug("RemoteExecutionWrapper.ExecuteOSDiscoveryScript finished");

            return ret;
        }

        /// <summary>
        /// Runs ipconfig /all on the target. For each Ethernet adapter section it appends a
        /// dictionary to alNACs (description, MAC, IP, DNS and DHCP values) and one to
        /// alNetAdapters (description and MAC only). Existing entries are kept, and a dictionary is
        /// appended only if it got at least one value, so the two lists can differ in length.
        /// Returns true only when the script ran and its output was parsed without an exception.
        /// </summary>
        public static bool ExecuteNetworkDiscoveryScript(List<Dictionary<string, string>> alNACs, List<Dictionary<string, string>> alNetAdapters,
            string target, string domain_and_user, string password, AgentLog logger)
        {
            bool ret = false;

            if (logger.IsDebugEnabled)
                logger.Debug("RemoteExecutionWrapper.ExecuteNetworkDiscoveryScript starteded");

            try
            {
                Dictionary<string, string> theNacData = new Dictionary<string, string>();
                Dictionary<string, string> netAdapterData = new Dictionary<string, string>();

                // Same local folder as OS discovery, with network-specific file names.
                string currentTemp = Utility.ApplianceBaseDirectory + @"\temp\OSscript\";
                // create Batch File
                string extraFiles = currentTemp + batchfileNetwork;
                // output file
                string outputFile = currentTemp + @"outputNetWork.txt";
                // exit code filr
                string exitCodeFile = currentTemp + @"exitcodeNetWork.txt";
                // arguments
                string argument = "/C ";
                argument += DOUBLE_QUOTE + DOUBLE_QUOTE + batchfileNetwork + DOUBLE_QUOTE + SPACE + DOUBLE_QUOTE;
                // make directory for script
                if (!Directory.Exists(currentTemp))
                {
                    try
                    {
                        Directory.CreateDirectory(currentTemp);
                    }
                    catch (Exception e)
                    {
                        if (logger.IsErrorEnabled)
                            logger.ErrorFormat("RemoteExecutionWrapper.ExecuteNetworkDiscoveryScript: Unable to create {0} directory. Exception: {1}", currentTemp, e.Message);
                        return ret;
                    }
                }

                // initial delete temporary files (if any)
                DeleteTempraryFiles(extraFiles, outputFile, exitCodeFile, currentTemp, "No batch file initial delete (Network discovery)", logger);

                // A nonzero code from the remote run leaves both lists untouched and returns
                // false.
                if (GetOutputData(target, domain_and_user, password, batchFileStringNetwork, extraFiles, argument, outputFile, exitCodeFile, logger) == 0)
                {
                    string s = "";
                    // newSection is true while inside an Ethernet adapter block. The three Read
                    // flags record that the last labelled line was an IP, DNS or DHCP entry whose
                    // list may continue on the following unlabelled lines.
                    bool newSection = false;
                    bool ipAddREad = false;
                    bool dhcpServerRead = false;
                    bool dnsServerRead = false;

                    try
                    {
                        StreamReader theOutputFile = new StreamReader(outputFile);
                        // new NAC is from the line header that has no tabs and - while it cpontains "Ethernet adapter"
                        while ((s = theOutputFile.ReadLine()) != null)
                        {
                            // A non-blank line starting in column 0 is a section header. Any
                            // header that is not an Ethernet adapter ends the current section, so
                            // its indented lines are ignored until the next Ethernet header.
                            if (s.Length > 0 && s[0] != ' ' && s[0] != '\t' && s.IndexOf(ethernetAdaptorSection, StringComparison.OrdinalIgnoreCase) == -1)
                                newSection = false;

                            // An Ethernet header closes the previous adapter: its dictionaries are
                            // appended if non-empty, and fresh ones are started.
                            if (s.IndexOf(ethernetAdaptorSection, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                newSection = true;
                                if (theNacData.Count > 0)
                                    alNACs.Add(theNacData);
                                theNacData = new Dictionary<string, string>();
                                if (netAdapterData.Count > 0)
                                    alNetAdapters.Add(netAdapterData);
                                netAdapterData = new Dictionary<string, string>();
                            }
                            if (newSection)
                            {
                                s = s.Trim();
                                // A blank line, or any labelled line (colon after the first
                                // character), ends a running address list. Because the flags are
                                // cleared before the append checks below, a labelled line is never
                                // appended to the previous list; only unlabelled lines are.
                                if (s.Length == 0 || s.IndexOf(':') > 0)
                                {
                                    ipAddREad = false;
                                    dhcpServerRead = false;
                                    dnsServerRead = false;
                                }
                                    // if ip addresses available
                                if (ipAddREad && theNacData["IPAddresses"].Length > 0)
                                    theNacData["IPAddresses"] += ", " + ClearIP(s);
                                // if DNS server available
                                if (dnsServerRead && theNacData["DNSServer"].Length > 0)
                                    theNacData["DNSServer"] += ", " + ClearIP(s);
                                // if DHCP server available
                                if (dhcpServerRead && theNacData["DHCPServer"].Length > 0)
                                    theNacData["DHCPServer"] += ", " + ClearIP(s);

                                // Each label is matched at the start of the trimmed line. The
                                // value after the first colon goes to both dictionaries for
                                // Description and MAC, and to theNacData alone for addresses.
                                if (s.IndexOf(description, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    string temps = ReturnParameterValue(s);
                                    CimHelper.AddDataValue(theNacData, description, temps);
                                    CimHelper.AddDataValue(netAdapterData, description, temps);
                                }
                                if (s.IndexOf(physicalAddress, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    string temps = ReturnParameterValue(s);
                                    // Dashes become colons, e.g. 00-1A-2B-3C-4D-5E becomes
                                    // 00:1A:2B:3C:4D:5E, the same format the local discovery
                                    // builds.
                                    temps = temps.Replace('-', ':');
                                    CimHelper.AddDataValue(theNacData, "MACAddress", temps);
                                    CimHelper.AddDataValue(netAdapterData, "MACAddress", temps);
                                }
                                if (s.IndexOf(ipv4, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    string temps = ReturnParameterValue(s);
                                    CimHelper.AddDataValue(theNacData, "IPAddresses", ClearIP(temps));
                                    // read a few consequtive line with ip addresses
                                    ipAddREad = true;
                                }
                                if (s.IndexOf(dnsServer, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    string temps = ReturnParameterValue(s);
                                    CimHelper.AddDataValue(theNacData, "DNSServer", ClearIP(temps));
                                    dnsServerRead = true;
                                }
                                if (s.IndexOf(dhcpServer, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    string temps = ReturnParameterValue(s);
                                    CimHelper.AddDataValue(theNacData, "DHCPServer", ClearIP(temps));
                                    dhcpServerRead = true;
                                }
                            }
                        }

                        theOutputFile.Close();

                        // The last adapter has no following header to flush it, so it is appended
                        // here.
                        if (theNacData.Count > 0)
                            alNACs.Add(theNacData);
                        if (netAdapterData.Count > 0)
                            alNetAdapters.Add(netAdapterData);

                        // The files are removed only after a successful parse; after an exception
                        // they stay until the initial delete of the next call.
                        DeleteTempraryFiles(extraFiles, outputFile, exitCodeFile, currentTemp, "Network discovert batchfile", logger);
                        ret = true;

                    }
                    catch (Exception e)
                    {
                        // ret stays false, but adapters already appended to the lists remain
                        // there.
                        if (logger.IsErrorEnabled)
                            logger.ErrorFormat("RemoteExecutionWrapper.ExecuteNetworkDiscoveryScript output file parsing. Exception: {0}", e.Message);
                    }

                }
            }
            catch (Exception e)
            {
                // Catches anything thrown outside the parse block, including from GetOutputData;
                // ret stays false.
                if (logger.IsErrorEnabled)
                    logger.ErrorFormat("RemoteExecutionWrapper.ExecuteNetworkDiscoveryScript: Exception: {0}", e.Message);
            }

            if (logger.IsDebugEnabled)
                logger.Debug("RemoteExecutionWrapper.ExecuteNetworkDiscoveryScript finished");
            return ret;

        }
        
        /// <summary>
        /// Get result of bacth file execution from cmd.exe
        /// </summary>
        /// <param name="target">Remote computer name</param>
        /// <param name="batchFileString">Script string to return information</param>
        /// <param name="extraFiles">Place for batch file</param>
        /// <param name="argument">Argument for cmd.exe (should include batchfile name)</param>
        /// <param name="outputFile">Output file to return information in UTF-8 file without unicode BOM</param>
        /// <param name="exitCodeFile">File for script exit code to return</param>
        private static int GetOutputData(string target, string domain_and_user, string password, string batchFileString, string extraFiles, string argument, string outputFile, string exitCodeFile, AgentLog logger)
        {
            // Returns -1 if the batch file cannot be written; otherwise it returns the code from
            // GetRemoteDirs or RunRemoteCmd. Callers treat 0 as success and only then read
            // outputFile.
            int aOut = -1;
            // Create the bat file.
            StreamWriter theBatchCommands;
            try
            {
                // File.CreateText creates or overwrites the file, so leftovers from an earlier run
                // are replaced.
                theBatchCommands = File.CreateText(extraFiles);
                theBatchCommands.Write(batchFileString);
                theBatchCommands.Close();
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                    logger.ErrorFormat("RemoteExecutionWrapper.GetOutputData: Unable to create {0} file. Exception: {1}", extraFiles, e.Message);
                return aOut;
            }
            // path for bat file execution
            StringBuilder theTempPath = new StringBuilder(255);
            // The 255-character buffers receive the remote paths. GetRemoteDirs takes the native
            // buffer first and the network buffer second, so theTempPath ends up holding the
            // network path.
            StringBuilder theNativePath = new StringBuilder(255);
            // additional remote directory info
            aOut = GetRemoteDirs(target, domain_and_user, password, (int)QiTunnelLogOptions.tunnelAllLog, theNativePath, theTempPath);
            if (aOut != (int)ErrorCode.EC_SUCCESS)
            {
                if (logger.IsErrorEnabled)
                    logger.ErrorFormat("RemoteExecutionWrapper.GetOutputData: GetRemoteDirs failed, error code {0}", aOut);
                return aOut;
            }

            // A trailing backslash is ensured on the network path before it is passed as
            // remoteNetworkDir; the native path is passed exactly as returned.
            string directo = theTempPath.ToString();
            if (!directo.EndsWith(@"\"))
                directo += @"\";
            string temporary = theNativePath.ToString();
            if (!temporary.EndsWith(@"\"))
                temporary += @"\";
            // The admin credentials fill both the admin and end-user pairs. The local batch file
            // goes as pExtraFiles, and the /C argument names it without a path.
            aOut = RunRemoteCmd(target, "cmd.exe", argument, domain_and_user, password, domain_and_user, password,
                extraFiles, outputFile, exitCodeFile, directo,
                theNativePath.ToString(), (int)QiTunnelLogOptions.tunnelAllLog, -1, (uint)QiTunnelFlagOptions.tunnelFlagAbsolutePath);

            if (aOut != (int)ErrorCode.EC_SUCCESS && logger.IsErrorEnabled)
                logger.ErrorFormat("RemoteExecutionWrapper.GetOutputData: GetRemoteDirs failed, error code {0}", aOut);

            return aOut;
        }

        /// <summary>
        /// Helper function for temporary files delete
        /// </summary>
        /// <param name="extraFiles">Batch file for execution</param>
        /// <param name="outputFile">File with script execution results</param>
        /// <param name="exitCodeFile">File with script exit code</param>
        /// <param name="currentTmp">Remote temporary directory</param>
        /// <param name="batchFileType">Type of batch file (to save in log if deletion failed)</param>
        private static void DeleteTempraryFiles(string extraFiles, string outputFile, string exitCodeFile, string currentTmp, string batchFileType, AgentLog logger)
        {
            if (logger.IsDebugEnabled)
                logger.DebugFormat("RemoteExecutionWrapper.DeleteTempraryFiles: Clean-up {0} directory {1}.", batchFileType, currentTmp);

            // Deletes the three paths in order, each only if present. An exception stops the
            // remaining deletes and is only logged, so callers never see it.
            try
            {
                if (File.Exists(extraFiles))
                    File.Delete(extraFiles);

                if (File.Exists(outputFile))
                    File.Delete(outputFile);

                if (File.Exists(exitCodeFile))
                    File.Delete(exitCodeFile);
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                    logger.ErrorFormat("RemoteExecutionWrapper.DeleteTempraryFiles: Unable to clean-up {0} directory ({1}). Exception: {2}", currentTmp, batchFileType, e.Message);

            }
        }

        /// <summary>
        /// Returns the trimmed text after the first colon: 'Description . . . : Adapter X' gives
        /// 'Adapter X'. No colon, or a colon at index 0, gives an empty string.
        /// </summary>
        private static string ReturnParameterValue(string fullString)
        {
            string retString = "";
            int colonNC = fullString.IndexOf(':');
            if (colonNC > 0 && fullString.Length > colonNC)
                retString = fullString.Substring(colonNC + 1).Trim();
            return retString;
        }

        private static string ClearIP(string value)
        {
            for (int x = 0; x < value.Length; x++)
            {
                if (value[x] != '.' && (value[x] < '0' || value[x] > '9'))
                {
                    value = value.Substring(0, x);
                    break;
                }
            }
            return value;
        }

        /// <summary>
        /// Local counterpart of ExecuteOSDiscoveryScript: adds a fixed ReportedOS and the running
        /// version from Environment.OSVersion, without clearing theOSData first.
        /// </summary>
        public static bool ExecuteOSDiscoveryLocal(Dictionary<string, string> theOSData, AgentLog logger)
        {
            if (logger.IsDebugEnabled)
                logger.Debug("RemoteExecutionWrapper.ExecuteOSDiscoveryLocal started");

            bool ret = false;
            try
            {
                CimHelper.AddDataValue(theOSData, "ReportedOS", "Microsoft Windows");
                CimHelper.AddDataValue(theOSData, "Version", System.Environment.OSVersion.Version.ToString());
                ret = true;
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                    logger.ErrorFormat("RemoteExecutionWrapper.ExecuteOSDiscoveryLocal: cannot get OS info. Exception: {0}", e.Message);
            }

            if (logger.IsDebugEnabled)
                logger.Debug("RemoteExecutionWrapper.ExecuteOSDiscoveryLocal finished");

            return ret;
        }
        /// <summary>
        /// Fills the same two lists as the remote parser, but from NetworkInterface data. One entry
        /// goes into each list per adapter that passes the filter, so the two additions stay equal
        /// in number; existing entries are kept.
        /// </summary>
        public static bool ExecuteNetworkDiscoveryLocal(List<Dictionary<string, string>> alNACs, List<Dictionary<string, string>> alNetAdapters, AgentLog logger)
        {
            bool ret = false;

            if (logger.IsDebugEnabled)
                logger.Debug("RemoteExecutionWrapper.ExecuteNetworkDiscoveryLocal started");

            try
            {
                Dictionary<string, string> theNacData = new Dictionary<string, string>();
                Dictionary<string, string> netAdapterData = new Dictionary<string, string>();

                NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface adapter in adapters)
                {
                    // Loopback, tunnel and unknown interfaces contribute nothing.
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
                        adapter.NetworkInterfaceType == NetworkInterfaceType.Unknown)
                        continue;

                    // Fresh dictionaries for each adapter. AdapterID is the interface Id with
                    // braces removed, e.g. {1234-ABCD} becomes 1234-ABCD.
                    theNacData = new Dictionary<string, string>();
                    netAdapterData = new Dictionary<string, string>();

                    // local nc don't have native ID, but UUID that should be converted to the "enum format"
                    CimHelper.AddDataValue(netAdapterData, "AdapterID", Regex.Replace(adapter.Id, @"[\{\}]", ""));

                    // AdapterType is stored as an empty string for every adapter.
                    CimHelper.AddDataValue(theNacData, "AdapterType", "");

                    // MAC address (with ':' instead '-')
                    var properties = adapter.GetIPProperties();

                    PhysicalAddress address = adapter.GetPhysicalAddress();

                    byte[] bytes = address.GetAddressBytes();
                    string mac = "";

                    // Each byte becomes two uppercase hex digits joined by colons, e.g. bytes
                    // 0x00, 0x1A, 0x2B give 00:1A:2B; an adapter with no address bytes gives an
                    // empty string.
                    foreach (byte b in bytes)
                    {
                        if (mac.Length > 0)
                            mac += ":";
                        // Print 2 chars and convert it to hexadecimal
                        mac += b.ToString("X2");
                    }

                    CimHelper.AddDataValue(theNacData, "MACAddress", mac);
                    CimHelper.AddDataValue(netAdapterData, "MACAddress", mac);

                    CimHelper.AddDataValue(theNacData, description, adapter.Description);
                    CimHelper.AddDataValue(netAdapterData, description, adapter.Description);

                    // DNS Server Address
                    IPInterfaceProperties iPProperties = adapter.GetIPProperties();
                    // DNS servers
                    string temps = "";
                    // The DNS, DHCP, unicast and gateway lists are built the same way: each is
                    // joined into one ', '-separated string and stored in theNacData only.
                    IPAddressCollection theDnsServers = iPProperties.DnsAddresses;
                    for (int i = 0; i < theDnsServers.Count; i++)
                    {
                        if (temps.Length > 0)
                            temps += ", ";
                        // ignore IPv6 link local, multicast, site local and teredo
                        if (!theDnsServers[i].IsIPv6LinkLocal && !theDnsServers[i].IsIPv6Multicast && 
                            !theDnsServers[i].IsIPv6SiteLocal && !theDnsServers[i].IsIPv6Teredo)
                            temps += theDnsServers[i];
                    }
                    CimHelper.AddDataValue(theNacData, "DNSServer", temps);

                    // DHCP server Address
                    temps = "";
                    IPAddressCollection theDhcpServers = iPProperties.DhcpServerAddresses;
                    for (int i = 0; i < theDhcpServers.Count; i++)
                    {
                        if (temps.Length > 0)
                            temps += ", ";
                        // ignore IPv6 link local, multicast, site local and teredo
                        if (!theDhcpServers[i].IsIPv6LinkLocal && !theDhcpServers[i].IsIPv6Multicast && 
                            !theDhcpServers[i].IsIPv6SiteLocal && !theDhcpServers[i].IsIPv6Teredo)
                            temps += theDhcpServers[i];
                    }
                    CimHelper.AddDataValue(theNacData, "DHCPServer", temps);

                    // IP address list
                    temps = "";
                    foreach (UnicastIPAddressInformation ip in iPProperties.UnicastAddresses)
                    {
                        if (temps.Length > 0)
                            temps += ", ";
                        // ignore IPv6 link local, multicast, site local and teredo
                        if (!ip.Address.IsIPv6LinkLocal && !ip.Address.IsIPv6Multicast && 
                            !ip.Address.IsIPv6SiteLocal && !ip.Address.IsIPv6Teredo)
                            temps += ip.Address.ToString();
                    }
                    CimHelper.AddDataValue(theNacData, "IPAddresses", temps);

                    // Gateway
                    temps = "";
                    foreach (GatewayIPAddressInformation gatewayAddress in iPProperties.GatewayAddresses)
                    {
                        if (temps.Length > 0)
                            temps += ", ";
                        // ignore IPv6 link local, multicast, site local and teredo
                        if (!gatewayAddress.Address.IsIPv6LinkLocal && !gatewayAddress.Address.IsIPv6Multicast && 
                            !gatewayAddress.Address.IsIPv6SiteLocal && !gatewayAddress.Address.IsIPv6Teredo)
                            temps += gatewayAddress.Address.ToString();
                    }
                    CimHelper.AddDataValue(theNacData, "Gateway", temps);

                    alNACs.Add(theNacData);
                    alNetAdapters.Add(netAdapterData);
                }
                // The check uses the list counts, so entries already present in the caller's lists
                // also make the result true.
                if (alNACs.Count > 0 || alNetAdapters.Count > 0)
                    ret = true;

            }
            catch (Exception e)
            {
                // An exception here leaves adapters already appended in both lists and returns
                // false unless the lists were non-empty before.
                if (logger.IsErrorEnabled)
                    logger.ErrorFormat("RemoteExecutionWrapper.ExecuteNetworkDiscoveryLocal: cannot get network info. Exception: {0}", e.Message);
            }

            if (logger.IsDebugEnabled)
                logger.Debug("RemoteExecutionWrapper.ExecuteNetworkDiscoveryLocal finished");

            return ret;
        }

    }
}

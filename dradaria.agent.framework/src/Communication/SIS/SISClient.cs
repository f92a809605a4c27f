/*
 * Queues file downloads from the SIS server onto one background worker and tracks each in-flight
 * download by resource path in a dictionary guarded by itemsLock. Download records a Queued
 * DownloadStatusInfo and enqueues the description, status and validator; ExecuteDownload later
 * fetches the file with retries, validates it, counts large-file downloads against a time-based
 * quota, removes the status entry and fires the caller's notifications. A file that fails
 * validation causes one catalog XML to be deleted and queued again through the same Download path.
 * Outside agent-only deployments, a timer also re-queues both catalogs, first after five minutes
 * and then every hour. The single instance is reached through Instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;

using dradaria.agent.framework.util;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.Communication.DataStructures;
using dradaria.agent.framework.Communication.APC.ServerSide;
using System.Xml;
using System.IO;
using System.Net.Security;

namespace dradaria.agent.framework.Communication.SIS
{
	public class SISClient
	{
        /// <summary>
        /// Counts large-file downloads since the last quota reset. A value equal to
        /// MAX_DOWNLOAD_COUNT means the next large request starts the block, and a value above it
        /// means downloads are blocked. It is read and written only in ExecuteDownload and
        /// CheckQuotaReached, without itemsLock.
        /// </summary>
        private int downloadCount;
 
        /// <summary>
        /// Time at which the quota was reached; CheckQuotaReached measures the block period from
        /// here.
        /// </summary>
        private DateTime downloadBlockTime;
        /// <summary>
        /// Maintenance timer; it stays null in agent-only deployments, which is why Stop checks it
        /// before disposing.
        /// </summary>
        private Timer timer;
        private TimerCallback timerDelegate;

		// Static, only instance
		private static readonly SISClient instance = new SISClient();
		
		AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(SISClient)), null, null);
		 
		/// <summary>
		/// Worker that calls ExecuteDownload for each object[] that Download enqueues.
		/// </summary>
		private TriggeredThreadUsingDelegates downloadManagerThread;
		
		// Private constructor
		private SISClient()
		{
			downloadManagerThread = new TriggeredThreadUsingDelegates("SIS Download Manager2");
			downloadManagerThread.Logger = logger;
			downloadManagerThread.ExecuteTask += new ExecuteTaskDelegate(ExecuteDownload);

			// Instance field initializers run before the constructor body, so MINUTE and HOUR
			// already hold their values when the timer is created here.
			InitializeSISMaintenance();
		}

	       // Variables for setting download limit
        int MAX_DOWNLOAD_COUNT = 50;       
        /// <summary>
        /// Milliseconds, the unit System.Threading.Timer uses for due time and period.
        /// </summary>
        long HOUR = 60*60*1000;
        long MINUTE = 60 * 1000;
        /// <summary>
        /// Default block length in hours. ResetQuota may overwrite it from sislimit.cfg, and the
        /// new value stays in effect for later checks.
        /// </summary>
        int DISABLE_PERIOD_HOURS = 23;
        /// <summary>
        /// Looked up in the appliance base directory; its trimmed contents take effect only if they
        /// parse as an int.
        /// </summary>
        String OVERRIDE_FILE_NAME = "sislimit.cfg";
		
   	    public static SISClient Instance
		{
			get
			{
				return instance;
			}
		}                
		
		public void Start()
		{
			// Note: ProbeRepository won't call Start if running Agent-only code. Start is still there as a placeholder 
			//       in case we impelment something serverside to do w/the SIS Client
			try
			{
				downloadManagerThread.Start();
			}
			catch (Exception e)
			{
				if (logger.IsErrorEnabled) 
				{
					logger.Error("Failed starting the SISClient's ThriggeredThreadUsingDelegates: " + e);
				}
				// Rethrown so the caller sees the failure; nothing here retries the start.
				throw;
			}		
		}

        public void Stop()
        {
            if (logger.IsWarnEnabled)
			{
				logger.Warn("SISClient.Stop() begin");
			}
			
			downloadManagerThread.Stop();        
			
			// The timer exists only outside agent-only deployments.
			if(timer != null )
				timer.Dispose();
            
            if (logger.IsWarnEnabled)
			{
				logger.Warn("SISClient.Stop() end");
			}
		}

	
        /// <summary>
        /// Runs on the worker for each queued item. arg is the {FileDescription,
        /// DownloadStatusInfo, Func&lt;bool&gt;} array built in Download; any other argument type
        /// produces only the begin and end log lines.
        /// </summary>
        private void ExecuteDownload( object arg )
		{					
			if (logger.IsWarnEnabled)
			{
				logger.Warn("ExecuteDownload - begin");
			}
			// The URL is read here only for logging, and any failure is swallowed so it cannot
			// stop the download.
			try 
			{
				if (logger.IsWarnEnabled)
				{
					logger.WarnFormat("SIS URL: {0}", ApplianceConfig.Instance.SISServerURL);
				}
			} 
			catch(Exception){}
			try
			{
				if( arg is object[] )
				{
					object[] objParams = arg as object[];
					FileDescription fd = objParams[0] as FileDescription;
					DownloadStatusInfo dsi = objParams[1] as DownloadStatusInfo;
					// Null when the caller used the two-argument Download; in that case fd.IsValid
					// alone decides validity.
					Func<bool> isValid = objParams[2] as Func<bool>;

					logger.InfoFormat("ExecuteDownload:fd.ResourcePath=" + fd.ResourcePath);
                    // Only .exe, .EXE and .zip resources can hit the quota; CheckQuotaReached
                    // returns false for every other file.
                    bool quotaReached = CheckQuotaReached(fd);
                    
                    if (quotaReached )
                    {
                        if (logger.IsWarnEnabled)
                        {
                            logger.WarnFormat("Download Quota Reached: Download Count: {0} > MAX ALLOWED: {1} ",downloadCount,MAX_DOWNLOAD_COUNT);
                        }
                        // The status entry is removed before the Failed state is set and handlers
                        // run, so a handler that calls Download again gets a fresh queued attempt.
                        RemoveDownloadStatus(fd); 

                        dsi.DownloadStatus = DownloadStatus.Failed;
                        if (dsi.Notification != null)
                        {
                            dsi.Notification();
                        }
                    }
                    else
                    {
                        bool isFileValid = false; // Was the downloaded file valid?
                        try
                        {
                            // For example, a base of X and a ResourcePath of dir\a.zip give
                            // X\dir\a.zip, and the Replace then turns every backslash into a
                            // slash, giving X/dir/a.zip.
                            string resourcePath = ApplianceConfig.Instance.SISServerURL + @"\" + fd.ResourcePath;
                            resourcePath = resourcePath.Replace('\\', '/');
                            if (logger.IsWarnEnabled)
                            {
                                logger.WarnFormat("Downloading: {0}", resourcePath);
                            }

                            dsi.DownloadStatus = DownloadStatus.Downloading;
                            dsi.TimeStarted = DateTime.Now;

                            // Small files get two attempts: the first with no proxy and the second
                            // with ServerProxy.GetWebProxy(). Large files get one attempt, and
                            // because retries starts at 1, that attempt uses the agent proxy.
                            int retries = 2;  //if larger file, try once only else twice
                            if (IsLargeFile(fd)) retries = 1;

                            do
                            {
                                // Clears any earlier copy first, so validation never judges a
                                // leftover file from a previous attempt.
                                if (File.Exists(fd.LocalPath))
                                {
                                    File.Delete(fd.LocalPath);
                                }

                                try
                                {
                                    IWebProxy proxy = null;
                                    if (retries == 1)
                                    {
                                        proxy = ServerProxy.GetWebProxy();
                                        if (logger.IsInfoEnabled)
                                            logger.InfoFormat("Retrying with agent proxy settings..");
                                    }

                                    // Only the two catalog files pass true as the last argument,
                                    // the case the log line reports as caching disabled. Matching
                                    // here is by suffix, but the timestamp logging below needs an
                                    // exact ResourcePath match.
                                    if (resourcePath.EndsWith("AV1Protection.xml") || resourcePath.EndsWith("GenericFiles.xml"))
                                    {
                                        if (logger.IsWarnEnabled)
                                        {
                                            logger.Warn("Caching is being disabled for -" + resourcePath);
                                        }
                                        FileDownloader.Download(resourcePath, proxy, fd.LocalPath, true);
                                    }
                                    else
                                    {
                                        FileDownloader.Download(resourcePath, proxy, fd.LocalPath, false);
                                    }

                                    // The count rises after any large-file attempt that returns
                                    // without throwing, valid or not, so a large file that fails
                                    // validation still uses quota.
                                    if (IsLargeFile(fd))
                                    {
                                        downloadCount++;
                                    }
                                    if (logger.IsWarnEnabled)logger.Info("Download Count=" + downloadCount);


                                    if (logger.IsInfoEnabled)
                                        logger.Info("Download completed for file=" + fd.LocalPath + " in retries=" + retries + " from=" + resourcePath);

                                    // fd.IsValid is checked first, and the caller's validator runs
                                    // only when that passes, so both must succeed for the file to
                                    // count as valid.
                                    isFileValid = fd.IsValid;
                                    if (logger.IsWarnEnabled) logger.Warn("Downloaded file isValid=" + fd.IsValid );

                                    if (isFileValid && isValid != null)
                                    {
                                        if (logger.IsInfoEnabled) logger.Info("Calling validate function.");
                                        isFileValid = isValid();
                                    }
                                    else
                                    {
                                        if (logger.IsInfoEnabled)
                                            logger.Info("Validate function is NULL.");
                                    }

                                    if (fd.ResourcePath.Equals("AV1Protection.xml"))
                                    {
                                        LogCatalogTimeStamp(PandaOrGenericFiles.Panda);
                                    }
                                    if (fd.ResourcePath.Equals("GenericFiles.xml"))
                                    {
                                        LogCatalogTimeStamp(PandaOrGenericFiles.GenericFiles);
                                    }

                                    // An invalid file queues a catalog refresh: GenericFiles.xml
                                    // when the resource is listed in the local generic catalog,
                                    // and AV1Protection.xml otherwise. ReDownloadCatalog only
                                    // enqueues through Download and does not fetch inline. If the
                                    // chosen catalog is the resource being processed now, its
                                    // status entry still exists at this point, so Download queues
                                    // nothing new.
                                    if (!isFileValid)
                                    {
                                        if (logger.IsWarnEnabled)
                                        {
                                            logger.Warn("File is invalid:" + fd.LocalPath + ". Please check the checksum.");
                                        }
                                        
                                        if (IsGenericFile(fd))
                                        {
                                            ReDownloadCatalog(PandaOrGenericFiles.GenericFiles);
                                        }
                                        else
                                        {
                                            ReDownloadCatalog(PandaOrGenericFiles.Panda);
                                        }
                                    }
                                    else
                                    {
                                        if (logger.IsWarnEnabled)
                                        {
                                            logger.Warn("File is valid");
                                        }
                                    }
                                }
                                catch (Exception E)
                                {
                                    if (logger.IsErrorEnabled)
                                        logger.ErrorFormat("Exception during download: {0}", E.ToString());
                                }

                                retries--;

                            } while (!isFileValid && retries > 0);

                            // Leaves no invalid file behind; errors from the delete are ignored.
                            if (!isFileValid)
                            {
                                try
                                {
                                    File.Delete(fd.LocalPath);
                                }
                                catch { }
                            }
                        }
                        finally
                        {
                            // Runs on success, failure or exception, so later Download calls for
                            // this resource queue a new attempt instead of joining this finished
                            // one.
                            RemoveDownloadStatus(fd); // Remove it from the downloading status

                            if (isFileValid)
                            {
                                dsi.DownloadStatus = DownloadStatus.Completed;
                            }
                            else
                            {
                                dsi.DownloadStatus = DownloadStatus.Failed;
                            }
                            if (logger.IsWarnEnabled) logger.WarnFormat("ExecuteDownload: Download complete.  DownloadStatus={0}", dsi.DownloadStatus);
                            // Handlers run on the worker thread after the final status has been
                            // set.
                            if (dsi.Notification != null)
                            {
                                dsi.Notification();
                            }
                        }
                    }
                        
				}
			}
			catch (Exception e)
			{
				// Catches whatever escapes the inner blocks, such as an error reading the
				// parameters, and only logs it.
				if (logger.IsWarnEnabled)
				{
					logger.Warn("Exception caught retrieving parameters in ExecuteDownload: ", e);
				}
			}
			finally
			{
				if (logger.IsWarnEnabled)
				{
					logger.Warn("ExecuteDownload - end");
				}
			}
		}

        /// <summary>
        /// Agent-only deployments get no timer. Every other deploy type re-queues both catalogs 5
        /// minutes (300000 ms) after construction and then every hour (3600000 ms).
        /// </summary>
        private void InitializeSISMaintenance()
        {
            if (ApplianceConfig.Instance.DeployType != ApplianceConfig.AgentDeployType.agent)
            {
                timerDelegate = CheckStatus;
                timer = new Timer(timerDelegate, new Object(), 5 * MINUTE, HOUR);
            }
            else
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("Agent code - no SIS Maintenance timer will be configured.");
                }
            }
        }

          
        //--- Monitor for SIS Maintenance (Reloading of Catalogs) ---
        private void CheckStatus(object state)
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("Timer fired - ReDownloading ProtectionCatalog.");
              
            }
            // This timer callback runs on a thread-pool thread. It only queues work through
            // Download, so the downloads themselves run on the worker.
            ReDownloadCatalog(PandaOrGenericFiles.Panda);
            ReDownloadCatalog(PandaOrGenericFiles.GenericFiles);
        }

        // Blocking download quota until duration crosses the disable period
        private bool CheckQuotaReached(FileDescription fd)
        {
            // A three-state check on downloadCount: below 50 passes, exactly 50 starts the block,
            // and above 50 stays blocked until ResetQuota reports the period over. Example: after
            // the 50th large download, the next large request records downloadBlockTime, returns
            // true and sets the count to 51. A request 22.6 hours later truncates to 22, which is
            // below 23, so it stays blocked and the count becomes 52. A request at 23.1 hours
            // truncates to 23 and resets the count to 0.
            bool quotaReached = false;
            if (IsLargeFile(fd))
            {
                if (downloadCount == MAX_DOWNLOAD_COUNT)
                {
                    downloadBlockTime = DateTime.Now;
                    quotaReached = true;
                    // Pushes the count past the limit so later calls take the time-based branch.
                    downloadCount++;
                }
                else if( downloadCount > MAX_DOWNLOAD_COUNT)
                {
                    // Starts true, so if computing the elapsed time throws, or the elapsed hours
                    // come out negative, the quota is lifted.
                    bool  resetSucess = true;
                    int timeSpan = 0;
                    try
                    {
                        TimeSpan blockTime = DateTime.Now.Subtract(downloadBlockTime);
                        logger.InfoFormat("DownloadBlockTime:{0},Hr:{1},Min:{2}",DateTime.Now,blockTime.Hours,blockTime.Minutes);
                        // TotalHours gives the whole hours elapsed since the block started.
                        timeSpan = (int)blockTime.TotalHours;
                        // ResetQuota decides whether the elapsed hours have passed the block
                        // period, including when no full hour has elapsed yet.
                        if ( timeSpan >= 0 )
                        {
                            resetSucess = ResetQuota(timeSpan);
                        }
                       
                    }
                    catch (Exception E)
                    {
                        if (logger.IsErrorEnabled)
                            logger.ErrorFormat("Failed to calculate blocked time interval.", E);

                    }

                    if (resetSucess)
                    {
                        // allow next download
                        quotaReached = false;
                        // Back to the first state; the download allowed now is counted again by
                        // ExecuteDownload once it completes.
                        downloadCount = 0;

                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat("Duration {0} more than {1} hours - re-enabling download.", timeSpan, DISABLE_PERIOD_HOURS);
                            logger.InfoFormat("Download count/disableDownload is being reset to: {0}/{1}", downloadCount, quotaReached);
                        }
                    }
                    else
                    {
                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat("Duration {0} less than {1} hours - download is disabled.", timeSpan, DISABLE_PERIOD_HOURS);
                        }
                        quotaReached = true; // return quotaReached to caller
                        downloadCount++;// Since ReDownload is also using this method, we'll always set downloadCount++ ,so that it maintains(increments) the quotaReached status
                    }
                }
            }
            return quotaReached;
          
        }

        // Alter the block download period from the default 23 hours if required
        private bool ResetQuota(int ts)
        {
            // Returns false only when the elapsed hours are below the limit, and any exception
            // returns true. The file is reread on every call, so an edit takes effect at the next
            // blocked check; a value of 0 or less makes every check reset the quota.
            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("ResetQuota parameter={0}", ts);
                }
                string filePath = System.IO.Path.Combine(dradaria.agent.framework.util.Utility.ApplianceBaseDirectory, OVERRIDE_FILE_NAME);
                if(File.Exists(filePath))
                {
                    string blockPeriod = File.ReadAllText(filePath).Trim();
                    if(logger.IsInfoEnabled){
				        logger.Info("sislimit.cfg found with value=" + blockPeriod);
				    }
                    // TryParse sets temp to 0 on failure, but the assignment below runs only on
                    // success, so an unparsable value leaves the limit unchanged.
                    int temp = DISABLE_PERIOD_HOURS;
                    if (int.TryParse(blockPeriod, out temp))
                        DISABLE_PERIOD_HOURS = temp;
                }
                
                if ( ts < DISABLE_PERIOD_HOURS )
                {
                    return false;
                }
            }
            catch (Exception)
            {
            
            }
            return true;
        }

        /// <summary>
        /// A case-sensitive suffix test: .exe and .EXE match, but mixed case such as .Exe, or .ZIP,
        /// does not.
        /// </summary>
        private static bool IsLargeFile( FileDescription fd )
        {
            return ( fd.ResourcePath.EndsWith(".exe") || fd.ResourcePath.EndsWith(".EXE") || fd.ResourcePath.EndsWith(".zip"));
        }

        /// <summary>
        /// Forces a fresh copy of one catalog. It deletes the local repository copy, then queues
        /// the catalog with no notification and VerifySizeAndChecksum turned off. If that catalog
        /// is already queued or downloading, Download only returns the existing status, so nothing
        /// new is fetched.
        /// </summary>
        private void ReDownloadCatalog(PandaOrGenericFiles type)
        {
            if (logger.IsWarnEnabled)
            {
                logger.Warn("Redownloading Catalog - BEGIN.");
            }
            string fileName = "AV1Protection.xml";
            if (type == PandaOrGenericFiles.GenericFiles)
            {
                fileName = "GenericFiles.xml";
            }

            FileDescription fd = new FileDescription(fileName);
            fd.VerifySizeAndChecksum = false;

            // Logs the timestamp of the local copy before it is deleted.
            LogCatalogTimeStamp(type);
            
            // Delete the local copy
         	ProbeRepositoryContractLocalImplementation.Instance.DeleteRepositoryResource(fd);

            // Download it
            Download(fd, null);

            if (logger.IsWarnEnabled)
            {
                logger.Warn("Redownloading Catalog - END.");
            }
        }

        /// <summary>
        /// Logs nothing when the timestamp cannot be read.
        /// </summary>
        private void LogCatalogTimeStamp(PandaOrGenericFiles type)
        {
            string timeStamp = ReadCatalogTimeStamp(type);
            if( timeStamp != null && logger.IsInfoEnabled)
                logger.InfoFormat("{0} Catalog timeStamp {1}",type, timeStamp );
        }

        /// <summary>
        /// Returns the TimeStamp attribute of the first element matching //AV1Protection or
        /// //GenericFiles in the local copy. It returns null when the file is missing or
        /// unparsable, has no such element, or lacks the attribute, because the null GetNamedItem
        /// result throws and the exception is caught.
        /// </summary>
        private string ReadCatalogTimeStamp(PandaOrGenericFiles type)
        {
            try
            {
                // Default to Antivirus catalog
                string fileName = "AV1Protection.xml";
                string tSPath = "//AV1Protection";
                if(type == PandaOrGenericFiles.GenericFiles)
                {
                    fileName = "GenericFiles.xml";
                    tSPath = "//GenericFiles";
                }
                // Agent-only deployments read catalogs from the temp folder; all other deploy
                // types read from the repository folder.
                string localPath = System.IO.Path.Combine(dradaria.agent.framework.util.Utility.GetTempFolder(), fileName);
                
                if (ApplianceConfig.Instance.DeployType != ApplianceConfig.AgentDeployType.agent)
                {  
    				localPath = System.IO.Path.Combine(dradaria.agent.framework.util.Utility.GetRepositoryFolder(), fileName);
                }
                    
                XmlDocument doc = new XmlDocument();
                // With no resolver set, loading fetches no DTDs or other external resources.
                doc.XmlResolver = null;
                doc.Load(localPath); 
                                  
                XmlNodeList nodeList = doc.SelectNodes(tSPath);
                if(nodeList.Count > 0)
                {
                    // The loop returns on its first pass, so only the first matching element
                    // counts.
                    foreach(XmlNode node in nodeList)
                    {
                        XmlAttributeCollection attCol = node.Attributes;
                        string timeStamp = attCol.GetNamedItem("TimeStamp").InnerText;
                        return timeStamp;
                    }
                }
                
            }
            catch (Exception)
            {

            }
            return null;
        }

        private bool IsCatalogFile(FileDescription fd)
        {
            if(fd.ResourcePath.EndsWith("AV1Protection.xml") || fd.ResourcePath.EndsWith("GenericFiles.xml"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true when fd.ResourcePath contains the Name attribute of any GenericFile entry
        /// under GenericFiles/Range in the local GenericFiles.xml, using the same folder choice as
        /// ReadCatalogTimeStamp. Any failure, such as a missing file or an entry without Name, is
        /// logged and returns false.
        /// </summary>
        private bool IsGenericFile(FileDescription fd)
        {
            try
            {
                string localPath = System.IO.Path.Combine(dradaria.agent.framework.util.Utility.GetTempFolder(), "GenericFiles.xml");

                if (ApplianceConfig.Instance.DeployType != ApplianceConfig.AgentDeployType.agent)
                {
                    localPath = System.IO.Path.Combine(dradaria.agent.framework.util.Utility.GetRepositoryFolder(), "GenericFiles.xml");
                }

                string xmlPath = "//GenericFiles/Range/GenericFile";

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(localPath);

                XmlNodeList nodeList = doc.SelectNodes(xmlPath);
                if (nodeList.Count > 0)
                {
                    foreach (XmlNode node in nodeList)
                    {
                        XmlAttributeCollection attCol = node.Attributes;
                        if (fd.ResourcePath.Contains(attCol.GetNamedItem("Name").InnerText))
                        {
                            return true;
                        }
                    }
                }
                
            }
            catch (Exception E)
            {
                if(logger.IsErrorEnabled)
                {
                    logger.Error("IsGenericFile check failed:" + E.Message);
                }
                
            }
            return false;
        }

		/// <summary>
		/// Returns the live status object shared with the worker, or null when the exact
		/// ResourcePath is neither queued nor downloading.
		/// </summary>
		public DownloadStatusInfo GetDownloadStatus(FileDescription fileDescription)
		{
            try{
		        if (logger.IsInfoEnabled)
		        {
		            logger.Info("GetDownloadStatus - begin");
		        }
			    lock (itemsLock)
			    {
				    DownloadStatusInfo downloadStatusInfo = null;
				    
				    if ( downloadingItems.ContainsKey(fileDescription.ResourcePath) )
				    {
					    downloadStatusInfo = downloadingItems[fileDescription.ResourcePath] as DownloadStatusInfo;
				    }
				    
				    return downloadStatusInfo;
			    }
			}
			 finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("GetDownloadStatus - end");
                }
            }
		}
		
		/// <summary>
		/// Only Download calls this, while already holding itemsLock. Monitor locks are re-entrant,
		/// so the nested locks here and in RemoveDownloadStatus do not block.
		/// </summary>
		private void AddDownloadStatus(FileDescription fileDescription, DownloadStatusInfo dsi)
		{
		    try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("AddDownloadStatus - begin");
                }
			    lock (itemsLock)
			    {
				    // Remove for safety. Don't want apps doing this concurrently for the same 
				    // file to overwrite one another, clobering their notifications etc
				    RemoveDownloadStatus(fileDescription);
				    
				    // The earlier removal keeps Dictionary.Add from throwing on a duplicate key.
				    downloadingItems.Add(fileDescription.ResourcePath, dsi );
			    }
			}
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("AddDownloadStatus - end");
                }
            }
		}
		
		/// <summary>
		/// A missing key is ignored, so removing the same resource twice has no further effect.
		/// </summary>
		private void RemoveDownloadStatus(FileDescription fileDescription)
		{		    
            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("RemoveDownloadStatus - begin");
                }
			    lock (itemsLock)
			    {				
				    if ( downloadingItems.ContainsKey(fileDescription.ResourcePath)  == true )
				    {
					    downloadingItems.Remove(fileDescription.ResourcePath);
				    }
			    }
			}
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("RemoveDownloadStatus - end");
                }
            }
		}
		
		/// <summary>
		/// Guards downloadingItems. Download holds it across the status check, insert and enqueue,
		/// so two callers asking for one resource cannot both queue it.
		/// </summary>
		private object itemsLock = new Object();
		/// <summary>
		/// Holds one entry per resource path, from the moment Download queues it until
		/// ExecuteDownload finishes. While an entry exists, further requests for that path join it.
		/// </summary>
		private Dictionary<string, DownloadStatusInfo> downloadingItems = new Dictionary<string, DownloadStatusInfo>();
	   
		/// <summary>
		/// Same as the three-argument overload, with no extra validator.
		/// </summary>
		public DownloadStatusInfo Download(FileDescription fileDescription, Notification notification)
		{
		    return Download( fileDescription, notification, null);
		}
		
		/// <summary>
		/// Returns without waiting. A new request gets a Queued status; a resource already in
		/// flight returns its existing status object, adds notification to it and ignores validate.
		/// </summary>
		public DownloadStatusInfo Download(FileDescription fileDescription, Notification notification, Func<bool> validate)
		{
		    lock (itemsLock)
		    {            
		        try
		        {
		            if (logger.IsWarnEnabled)
		            {
		                logger.WarnFormat("Download - begin: fileDescription.ResourcePath = {0}", fileDescription.ResourcePath);
		            }

					// Test switch: returns a Failed status that is never stored or queued, so
					// notification is never called.
					if (ApplianceConfig.Instance.Test_DisableSISDownload)
					{
					    if (logger.IsWarnEnabled)
					        logger.Warn("Test_DisableSISDownload is True, so SIS download is going to return failed.");
	                    return new DownloadStatusInfo() { DownloadStatus = DownloadStatus.Failed };
					}

					// Get any previous download status
					DownloadStatusInfo dsi = GetDownloadStatus(fileDescription);

					if (dsi == null)
					{
						dsi = new DownloadStatusInfo();
						dsi.DownloadStatus = DownloadStatus.Queued;
                        if (notification != null) dsi.Notification += notification;
						
						AddDownloadStatus(fileDescription, dsi);

                        // The array order must match the indexes read in ExecuteDownload: 0 is the
                        // description, 1 the status and 2 the validator.
                        downloadManagerThread.Enqueue(new object[] { fileDescription, dsi, validate});
					}
                    else if (notification != null)
                     dsi.Notification += notification;

					 return dsi;
				}
				finally
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("Download - end");
                    }
                }
			}
		}
	}
}

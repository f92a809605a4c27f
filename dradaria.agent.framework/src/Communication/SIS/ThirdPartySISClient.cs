/*
 * Queues downloads of remote files onto one background worker and reports progress through shared
 * DownloadStatusInfo objects. Download records a status per ResourcePath in downloadingItems under
 * itemsLock and enqueues an argument array. The worker runs ExecuteDownload, which checks a quota,
 * fetches the file in up to two attempts and validates it. It then removes the map entry, sets
 * Completed or Failed and calls the notification delegates. A repeat request for a path already in
 * the map shares the existing status object instead of queuing again. The quota counts downloads
 * of .exe, .EXE and .zip paths and, after 50, blocks them until a configurable number of hours has
 * passed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.util;
using dradaria.agent.framework.Communication.DataStructures;

namespace dradaria.agent.framework.Communication.SIS 
{
	/// <summary>
	/// This client is to download third-party binary files such as Adobe flash and reader ... etc.
	/// </summary>
	public class ThirdPartySISClient
	{
		//Quota and Threshold
		int downloadCount = 0;
		/// <summary>
		/// downloadCount above and this limit drive CheckQuotaReached: the count rises by one for
		/// each large file fetched, keeps rising past the limit while downloads are blocked, and
		/// goes back to 0 when the block period ends.
		/// </summary>
		int MAX_DOWNLOAD_COUNT = 50; //maximum every 23 hours not like DriverMax for 24 hours.
		/// <summary>
		/// Set by CheckQuotaReached when a large download is requested while downloadCount equals
		/// 50; the block period is measured from this moment.
		/// </summary>
		DateTime downloadBlockTime = new DateTime();
		/// <summary>
		/// Block length in whole hours; ResetQuota may replace it with the number read from
		/// OVERRIDE_FILE_NAME in the appliance base directory, and the new value holds for this and
		/// every later check.
		/// </summary>
		int DISABLE_PERIOD_HOURS = 23;
		readonly string OVERRIDE_FILE_NAME = "thirdpartysislimit.cfg";

		/// <summary>
		/// Single shared instance; the constructor is private, so callers reach the client only
		/// through Instance.
		/// </summary>
		static readonly ThirdPartySISClient instance = new ThirdPartySISClient(); //EAGENT-1407
		AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof (SISClient)));
		private System.Threading.Timer timer;

		//we don't allow more than one because that would stress our network
		private TriggeredThreadUsingDelegates downloadManagerThread = null;

		/// <summary>
		/// Creates the worker thread and wires ExecuteDownload as its task, so each item Download
		/// passes to Enqueue is handed to ExecuteDownload.
		/// </summary>
		private ThirdPartySISClient()
        {
            downloadManagerThread = new TriggeredThreadUsingDelegates("ThirdPartySIS Download Manager");
            downloadManagerThread.Logger = logger;
            downloadManagerThread.ExecuteTask += new ExecuteTaskDelegate(this.ExecuteDownload);
        }

        public static ThirdPartySISClient Instance { get { return instance; }}

        /// <summary>
        /// Starts the worker thread; a start failure is logged and rethrown, so the caller sees it.
        /// </summary>
        public void Start()
        {
            try
            {
                downloadManagerThread.Start();
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled) logger.Error("Failed starting the ThirdPartySISClient's ThriggeredThreadUsingDelegates: " + ex);
                throw;
            }
        }

        /// <summary>
        /// Stops the worker thread and disposes timer when one has been assigned; entries still in
        /// downloadingItems are left as they are.
        /// </summary>
        public void Stop()
        {
            if (logger.IsWarnEnabled) logger.Warn("ThirdPartySISClient.Stop() begin");
            downloadManagerThread.Stop();
            if (timer != null)
            {
                timer.Dispose();
            }
            if (logger.IsWarnEnabled) logger.Warn("ThirdPartySISClient.Stop() end");
        }

        /// <summary>
        /// Guards downloadingItems. Download holds it while calling GetDownloadStatus and
        /// AddDownloadStatus, which take it again; this works because a C# lock can be re-entered
        /// by the thread that holds it.
        /// </summary>
        private object itemsLock = new object();
		/// <summary>
		/// Maps ResourcePath to the status of a queued or running download. An entry lives from
		/// Download until ExecuteDownload finishes with it, and its presence is what makes a second
		/// request for the same path join the first.
		/// </summary>
		private Dictionary<string, DownloadStatusInfo> downloadingItems = new Dictionary<string, DownloadStatusInfo>();

		/// <summary>
		/// This is the workhorse of the downloading machinery.
		/// It is the target of the downloadManagerThread.
		/// 
		/// It is the only method that directly downloads a file.
		/// </summary>
        private void ExecuteDownload(object arg)
        {
            if (logger.IsWarnEnabled) logger.Warn("ExecuteDownload - begin");
            try
            {
                if (logger.IsWarnEnabled) logger.WarnFormat(" URL: {0}", ApplianceConfig.Instance.SISServerURL);
            }catch(Exception){ }
            try
            {
                // arg must be the three-element array built in Download: the FileDescription, the
                // DownloadStatusInfo and the optional validate function. Any other argument is
                // ignored apart from logging.
                if (arg is object[])
                {
                    object[] threadArgs = arg as object[];

                    FileDescription fileDescription = threadArgs[0] as FileDescription;
                    DownloadStatusInfo downloadStatusInfo = threadArgs[1] as DownloadStatusInfo;
                    Func<Boolean> validate = threadArgs[2] as Func<Boolean>;                    
                    logger.InfoFormat("ExecuteDownload:fd.ResourcePath=" + fileDescription.ResourcePath);

                    // The quota is checked here on the worker, so a blocked request still gets the
                    // Failed status and its notifications instead of being refused inside
                    // Download.
                    bool disableDownload = CheckQuotaReached(fileDescription);
                    if (disableDownload)
                    {
                        if (logger.IsWarnEnabled) logger.WarnFormat("Download Quota Reached: Download Count: {0} > MAX ALLOWED: {1} ", downloadCount, MAX_DOWNLOAD_COUNT);
                        // Removing the entry lets a later Download call for this path queue a
                        // fresh attempt rather than join this failed one.
                        RemoveDownloadStatus(fileDescription);
                        downloadStatusInfo.DownloadStatus = DownloadStatus.Failed;
                        //Send notification even if download failed
                        if (downloadStatusInfo.Notification != null)
                        {
                            downloadStatusInfo.Notification();
                        }
                    }
                    else
                    {
                        // worked is declared outside the try so the finally block can set the
                        // final status from it; it stays false if an exception, such as a failed
                        // File.Delete, leaves the loop early.
                        bool worked = false;
                        try
                        {
                            string resourcePath = fileDescription.ResourcePath;
                            // Backslashes become forward slashes before the path is used as the
                            // download location, so a\b.exe becomes a/b.exe.
                            resourcePath = resourcePath.Replace('\\','/');

                            if (logger.IsWarnEnabled) logger.WarnFormat("Downloading: {0}", resourcePath);
                        
                            downloadStatusInfo.DownloadStatus = DownloadStatus.Downloading;
                            // Queued becomes Downloading here, and TimeStarted records when the
                            // worker began this file, not when Download queued it.
                            downloadStatusInfo.TimeStarted = DateTime.Now;
                            // Paths accepted by IsLargeFile get one attempt and others get two.
                            // The proxy is chosen when retries is 1, so a small file is tried
                            // first with no proxy and then through ServerProxy.GetWebProxy(),
                            // while a large file gets only the proxied attempt.
                            int retries = 2;
                            if (IsLargeFile(fileDescription))
                            {
                                retries = 1;
                            }
                            do
                            {
                                // Any earlier file at LocalPath is removed before each attempt, so
                                // IsValid judges only what this attempt wrote.
                                if (System.IO.File.Exists(fileDescription.LocalPath))
                                {
                                    System.IO.File.Delete(fileDescription.LocalPath);	
                                }
                            
                                try
                                {
                                    System.Net.IWebProxy webProxy = null;
                                    if (retries == 1)
                                    {
                                        webProxy = ServerProxy.GetWebProxy();
                                        if (logger.IsInfoEnabled)
                                            logger.InfoFormat("Retrying with agent proxy settings..");
                                    }
                                    FileDownloader.Download(resourcePath, webProxy, fileDescription.LocalPath, false);
                                    if(IsLargeFile(fileDescription))
                                    {	
                                        // Counted as soon as the fetch returns and before
                                        // validation, so an invalid large file still uses up
                                        // quota.
                                        downloadCount++;
                                    }
                                    if (logger.IsWarnEnabled) logger.Info("Download Count=" + downloadCount);
                                    if (logger.IsInfoEnabled) logger.Info("Download completed for file=" + fileDescription.LocalPath + " in retries=" + retries + " from=" + resourcePath);
                                    // Success needs both the FileDescription's own IsValid check
                                    // and, when one was supplied, the caller's validate function;
                                    // validate is not called when IsValid already failed.
                                    worked = fileDescription.IsValid;
                                    if (logger.IsWarnEnabled) logger.Warn("Downloaded file isValid=" + fileDescription.IsValid);
                                    if (worked && validate != null)
                                    {
                                        if (logger.IsInfoEnabled) logger.Info("Calling validate function.");
                                        worked = validate();
                                    }
                                    else
                                        if (logger.IsInfoEnabled) logger.Info("Validate function is NULL.");
                                    if (!worked)
                                    {
                                        //File download failed
                                        if (logger.IsWarnEnabled) logger.Warn("File is invalid:" + fileDescription.LocalPath);
                                    }
                                    else
                                    {
                                        if (logger.IsWarnEnabled) logger.Warn("File is valid");
                                    }
                                }
                                catch(Exception ex)
                                {
                                    // A failed attempt is logged and the loop repeats while
                                    // retries remain; worked stays false.
                                    if (logger.IsErrorEnabled) logger.ErrorFormat("Exception during download: {0}", ex.ToString());
                                }
                                // Example for a small file: retries starts at 2, the first attempt
                                // fails, retries becomes 1 and the loop repeats with the proxy;
                                // after that retries is 0 and the loop ends whatever the result.
                                retries--;
                            } while (!worked && retries > 0);
                            // A file that never validated is deleted so LocalPath holds no bad
                            // copy; a failure to delete is ignored.
                            if (!worked)
                            {
                                try
                                {
                                    System.IO.File.Delete(fileDescription.LocalPath);
                                }
                                catch{}
                            }
                        }
                        finally{
                            // Because this runs in finally, an exception inside the download block
                            // still ends with the entry removed, a final status set and the
                            // notification called.
                            RemoveDownloadStatus(fileDescription);
                            
                            if (worked)
                            {
                                downloadStatusInfo.DownloadStatus = DownloadStatus.Completed;
                            }
                            else
                            {
                                downloadStatusInfo.DownloadStatus = DownloadStatus.Failed;
                            }
                            if (logger.IsWarnEnabled) logger.WarnFormat("ExecuteDownload: Download complete.  DownloadStatus={0}", downloadStatusInfo.DownloadStatus);
                            if (downloadStatusInfo.Notification != null)
                            {
                                downloadStatusInfo.Notification();
                            }
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                // Catches errors from unpacking the arguments, from the quota check and from the
                // notification callbacks, so they are logged here rather than passed back to the
                // worker thread.
                if (logger.IsWarnEnabled) logger.Warn("Exception caught retrieving parameters in ExecuteDownload: ", ex);
            }
            finally
            {
                if (logger.IsWarnEnabled) logger.Warn("ExecuteDownload - end");
            }
        }

		/// <summary>
		/// Returns true when this request must be refused; only IsLargeFile paths count. Example
		/// with limit 50 and a 23-hour period: after 50 fetches the next request finds
		/// downloadCount 50, starts the block at 10:00, is refused and moves the count to 51. A
		/// request at 20:00 finds 10 hours elapsed, is refused and moves it to 52. One at 09:00 the
		/// next day finds 23 hours, resets the count to 0 and proceeds.
		/// </summary>
		bool CheckQuotaReached(FileDescription fd)
		{
			bool disableDownload = false;

			//Quota - ONLY FOR THOSE FILES IDENTIFIED FOR DRIVERMAX TASK (SIS)
			if(IsLargeFile(fd))
			{	
				//Set timer
				if(downloadCount == MAX_DOWNLOAD_COUNT) //downloadcount is always incremental
				{
					downloadBlockTime = DateTime.Now; //start timer on exact time when downloadcount hit max allowed
					disableDownload = true;
					// Moving past the limit sends later requests to the elapsed-time branch, so
					// the equality test is not met again and downloadBlockTime is not restarted.
					downloadCount++;
				}
				else if(downloadCount > MAX_DOWNLOAD_COUNT) 
				{
					bool resetDownloadCount = true;
					int ts = 0;
					try
					{
						TimeSpan timeDifference = DateTime.Now.Subtract(downloadBlockTime);
						logger.InfoFormat("DownloadBlockTime:{0},Hr:{1},Min:{2}", DateTime.Now, timeDifference.Hours, timeDifference.Minutes);							
						// TotalHours is truncated toward zero, so 22 hours 59 minutes gives 22 and
						// still blocks; a negative result skips ResetQuota and leaves
						// resetDownloadCount true, which re-enables downloads.
						ts = (int)timeDifference.TotalHours;
						if(ts >= 0) //verify current time with  hour
						{
							resetDownloadCount = ResetQuota(ts);
						}
					}
					catch (Exception ex)
					{
						if (logger.IsErrorEnabled) logger.ErrorFormat("Failed to calculate blocked time interval.", ex);
					}

					//Check if download is enabled
					if (resetDownloadCount)
					{
						//Reset quota				
						disableDownload = false;
						// With the count back at 0, the next 50 large fetches run before the limit
						// is reached again.
						downloadCount = 0;
						if (logger.IsInfoEnabled)
						{						
							logger.InfoFormat("Duration {0} more than {1} hours - re-enabling download.", ts, DISABLE_PERIOD_HOURS);
							logger.InfoFormat("Download count/disableDownload is being reset to: {0}/{1}", downloadCount, disableDownload);
						}
					}
					else
					{   
						if (logger.IsInfoEnabled)
						{						
							logger.InfoFormat("Duration {0} less than {1} hours - download is disabled.", ts, DISABLE_PERIOD_HOURS);						
						}
						disableDownload = true;
						// Keeps the count above the limit so later calls stay on the elapsed-time
						// branch and the block start time is not moved.
						downloadCount++;
					}
				}
			}
			return disableDownload;
		}

		/// <summary>
		/// Returns false while ts is below the block period and true otherwise. When the override
		/// file is present, it is read on every call and its trimmed text replaces
		/// DISABLE_PERIOD_HOURS. Text that int.TryParse rejects sets num to 0, so the period
		/// becomes 0 and any ts resets the quota. An exception while reading returns true, which
		/// lifts the block.
		/// </summary>
		bool ResetQuota(int ts)
		{
			try
			{
				if (logger.IsInfoEnabled) logger.InfoFormat("ResetQuota parameter={0}", ts);
				string overrideFile = Path.Combine(Utility.ApplianceBaseDirectory, OVERRIDE_FILE_NAME);
				if ( File.Exists(overrideFile) )
				{
					string txt = File.ReadAllText(overrideFile).Trim();
					if (logger.IsInfoEnabled) logger.Info("sislimit.cfg found with value=" + txt);
					int num = DISABLE_PERIOD_HOURS;
					int.TryParse(txt, out num);
					DISABLE_PERIOD_HOURS = num;
				}
				if (ts < DISABLE_PERIOD_HOURS)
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
		/// Checks only the end of ResourcePath with case-sensitive EndsWith: .exe and .EXE match,
		/// but .Exe or .ZIP do not.
		/// </summary>
		private static Boolean IsLargeFile(FileDescription fd)
		{
			return fd.ResourcePath.EndsWith(".exe") || fd.ResourcePath.EndsWith(".EXE") || fd.ResourcePath.EndsWith(".zip");
		}

		/// <summary>
		/// Returns the status object for a path still in downloadingItems, or null when none is
		/// queued or running, including after ExecuteDownload has removed it.
		/// </summary>
		public DownloadStatusInfo GetDownloadStatus(FileDescription fileDescription)
        {
            if (logger.IsInfoEnabled) logger.Info("GetDownloadStatus - begin");
            try
            {
                lock (itemsLock)
                {
                    DownloadStatusInfo downloadStatusInfo = null;
                    if (downloadingItems.ContainsKey(fileDescription.ResourcePath))
                    {
                        downloadStatusInfo = downloadingItems[fileDescription.ResourcePath];
                    }
                    return downloadStatusInfo;
                }
            }
            finally
            {
                if (logger.IsInfoEnabled) logger.Info("GetDownloadStatus - end");
            }
        }

		/// <summary>
		/// Removing first keeps Dictionary.Add from throwing ArgumentException on a key that is
		/// already present; the new status replaces any older one.
		/// </summary>
		private void AddDownloadStatus(FileDescription fileDescription, DownloadStatusInfo dsi)
		{
			if (logger.IsInfoEnabled) logger.Info("AddDownloadStatus - begin");
			try
			{
				lock(itemsLock)
				{
					RemoveDownloadStatus(fileDescription);

					//adding
					downloadingItems.Add(fileDescription.ResourcePath, dsi);
				}
			}
			finally
			{
				if (logger.IsInfoEnabled) logger.Info("AddDownloadStatus - end");
			}
		}
		
		

		/// <summary>
		/// Does nothing when the path is absent, so AddDownloadStatus and ExecuteDownload can call
		/// it without checking first.
		/// </summary>
		private void RemoveDownloadStatus(FileDescription fileDescription)
		{
			if (logger.IsInfoEnabled) logger.Info("RemoveDownloadStatus - begin");
			try
			{
				lock (itemsLock)
				{
					if (downloadingItems.ContainsKey(fileDescription.ResourcePath))
					{
						//make sure to remove old entry which might mean file was deleted
						downloadingItems.Remove(fileDescription.ResourcePath);
					}
				}
			}
			finally
			{
				if (logger.IsInfoEnabled) logger.Info("RemoveDownloadStatus - end");
			}
		}
		
		
		/// <summary>
		/// This is an asynchronous call.  The downloadStatusInfo object doesn't imply
		/// that the download has completed.  You need to wait for completion via a call
		/// to the blocking method waitForCompletion on the DownloadStatusInfo class
		/// if you want to block until completion.
		/// </summary>
		/// <param name="fileDescription">identifies the file to download</param>
		/// <returns>status of the download command issued.</returns>
		public DownloadStatusInfo Download(FileDescription fileDescription, Notification notification)
		{
			// Same as the three-argument overload with no validate function, so success depends
			// only on FileDescription.IsValid.
			return Download(fileDescription, notification, null);
		}

        /// <summary>
        /// Queues a download for fileDescription unless one for the same ResourcePath is already in
        /// downloadingItems. In that case the notification is added to the existing status and this
        /// validate is not used. The check and the add both run under itemsLock, so two concurrent
        /// calls for one path queue only one download. The returned object is shared by every
        /// caller for that path and later reaches Completed or Failed.
        /// </summary>
        public DownloadStatusInfo Download(FileDescription fileDescription, Notification notification, Func<bool> validate)
        {
            lock (itemsLock)
            {
                try
                {
                    if (logger.IsWarnEnabled) logger.WarnFormat("Download - begin: fileDescription.ResourcePath = {0}", fileDescription.ResourcePath);

                    // With the test flag on, the returned Failed status is neither stored nor
                    // queued, and the notification is never invoked.
                    if (ApplianceConfig.Instance.Test_DisableSISDownload)
                    {
                        if (logger.IsWarnEnabled) logger.Warn("Test_DisableSISDownload is True, so SIS download is going to return failed.");
                        return new DownloadStatusInfo {DownloadStatus = DownloadStatus.Failed};
                    }

                    DownloadStatusInfo downloadStatusInfo = GetDownloadStatus(fileDescription);
                    if (downloadStatusInfo == null)
                    {
                        //For example the ProbePatcher could have deleted it 
                        downloadStatusInfo = new DownloadStatusInfo();

                        downloadStatusInfo.DownloadStatus = DownloadStatus.Queued;
                        if (notification != null)
                        {
                            downloadStatusInfo.Notification += notification;
                        }

                        //create entry in map
                        AddDownloadStatus(fileDescription, downloadStatusInfo);

                        //signal so that we start downloading
                        downloadManagerThread.Enqueue(new object[]{fileDescription, downloadStatusInfo, validate});
                    } 
                    //otherwise its already being downloaded, so we'll just add the new notification and do nothing
                    else if (notification != null)
                    {
                        downloadStatusInfo.Notification += notification;
                    }
                    return downloadStatusInfo;
                }
                finally
                {
                    if (logger.IsWarnEnabled) logger.Warn("Download - end");
                }
            }
        }
    }
} 

/*
 * Downloads repository resources for the agent, trying probe endpoints first and falling back to
 * the SIS clients when no probe is configured, none answers, or the probe path is given up. One
 * shared instance runs every GetResource call under a single lock. The public entry points
 * (GetResourceGeneric, GetGenericFile, GetResourceAgent, UpdateCatalogGenericFiles) build a
 * WorkPayload and FileDescription and route through it, and the WorkPayload carries the chosen
 * probe endpoint from one attempt to the next. PrioritizeProbes times the probes, at most every
 * six hours, and reorders the shared endpoint list in ApplianceConfig before a probe is picked.
 * Failures write back into DownloaderConfig: catalog deletion flags, the one-day probe skip time,
 * and the saved catalog-failure flag.
 */
namespace dradaria.agent.framework.Communication {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using dradaria.agent.framework.Communication.APC;
    using dradaria.agent.framework.Communication.APC.ClientSide;
    using dradaria.agent.framework.Communication.DataStructures;
    using dradaria.agent.framework.Communication.SIS;
    using dradaria.agent.framework.util;
    using SISRepository;
    using SISRepository.Xmls;
    using System.Security.Cryptography;

    using log4net;

    /// <summary>
    /// The private constructor and the static Instance give one shared object, so the two lock
    /// objects below serialize work across every caller in the process.
    /// </summary>
    public class AbstractDownloader {
        /// <summary>
        /// Serves as both the probe or SIS resource path and the file name in the temp folder for
        /// the generic files catalog; GetResource compares it case-insensitively to detect a
        /// catalog download.
        /// </summary>
        public const string GENERIC_FILES_CATALOG_RESOURCE_PATH = "GenericFiles.xml";

        /// <summary>
        /// For locking probe list
        /// </summary>
        private object lockProbList = new object();
        private AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(AbstractDownloader)), null, null);
        #region Constants
        /// <summary>
        /// After the churn window runs out, DownloaderConfig.SkipProbesUntil is set this far ahead.
        /// </summary>
        readonly TimeSpan ONE_DAY = new TimeSpan(1, 0, 0, 0);
        /// <summary>
        /// Length of the churn window: how long GetResource keeps retrying probes after failures
        /// before it gives up on them and turns to SIS.
        /// </summary>
        readonly TimeSpan THIRTY_MINUTES = new TimeSpan(0, 30, 0);
        private AbstractDownloader() { }

        /// <summary>
        /// Built once when the type is initialized; every caller shares it through Instance.
        /// </summary>
        private static readonly AbstractDownloader instance = new AbstractDownloader();

        public static AbstractDownloader Instance 
        {
            get 
            {
                return instance;
            }
        }
        #endregion


        /// <summary>
        /// For locking GetResource(WorkPayload, FileDescription , PandaOrGenericFiles)
        /// </summary>
        private object lockGetResource = new object();
        #region Methods
        /// <summary>
        /// Used for downloading LAA and rtmclient when D2D is being configured it defaults
        /// </summary>
        /// <param name="fileDescription"></param>
        /// <returns></returns>
        public bool GetResourceGeneric(FileDescription fileDescription)
        {
            // A fresh payload has no Endpoint, so GetResource prioritizes, picks and tests a probe
            // itself; no validate callback is passed.
            WorkPayload payload = new WorkPayload();
            return this.GetResource(payload, fileDescription, null, PandaOrGenericFiles.GenericFiles);
        }
        public bool GetResource(WorkPayload payload, FileDescription fileDescription, PandaOrGenericFiles pandaOrGenericFiles)
        {
            // Same as the four-argument overload with no validate callback.
            return this.GetResource(payload, fileDescription, null, pandaOrGenericFiles);
        }

        public bool GetResource(WorkPayload payload, FileDescription fileDescription, Func<bool> validate, PandaOrGenericFiles pandaOrGenericFiles)
        {
            // Every exception from the body is rethrown as RepositoryResourceDownloadException,
            // built from its message and that exception's own InnerException. This includes the
            // ArgumentNullException for a null fileDescription and the exceptions for
            // non-completed SIS states.
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("GetResource - begin");
                }
                // Only one download runs at a time on this instance. Because a call can keep
                // retrying probes for the whole thirty-minute churn window and then wait for SIS,
                // other callers can block here for that long.
                lock (lockGetResource)
                {
                    if (fileDescription == null)
                        throw new ArgumentNullException("fileDescription");

                    // Key passed to CriticalThreads.Ping and to the probe download calls: the
                    // thread's name, or its managed thread id as text when the thread is unnamed.
                    string criticalthread = Thread.CurrentThread.Name;
                    if (criticalthread == null)
                    {
                        criticalthread = Thread.CurrentThread.ManagedThreadId.ToString();
                    }
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("GetResource(...): Critcalthreads name = {0}", criticalthread);
                    }

                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("About to try to download resource: {0}", fileDescription.ResourcePath);
                    }
                
                    bool downloaded = false;
                    bool skippedProbe = false;
                    // probeResponded stays true while the probe path is in use. Every branch that
                    // gives up on probes clears it, and that sends control to the SIS block
                    // further down.
                    bool probeResponded = true;
                    //ensure that to probes exist before doing the probe
                    if (payload.Endpoint == null)
                    {
                        // With no preset endpoint and no configured probes, the probe section is
                        // skipped entirely.
                        if (ApplianceConfig.Instance.ProbeRepositoryEndpoints == null || ApplianceConfig.Instance.ProbeRepositoryEndpoints.Count == 0)
                        {
                            probeResponded = false;
                        }
                    }

                    //if there are probes available 
                    if (probeResponded)
                    {
                        // Only a payload without an endpoint gets prioritization and a TestProbe.
                        // An endpoint already in the payload, for example one left by an earlier
                        // attempt, is used untested.
                        if (payload.Endpoint == null)
                        {
                            this.PrioritizeProbes();
                            payload.Endpoint = ApplianceConfig.Instance.ProbeRepositoryEndpoints.CurrentEndpoint;
                            TimeSpan timeSpan;
                            // If this one test fails, the download goes straight to SIS; no other
                            // probe is tried here.
                            bool probeSuccess = ProbeRepositoryContractRemotingAdapter.Instance.TestProbe(payload.Endpoint, out timeSpan);

                            if (!probeSuccess)
                            {
                                payload.Endpoint = null;
                                probeResponded = false;
                            }
                        }
                        if (payload.Endpoint == null)
                        {
                            probeResponded = false;
                        }
                    }

                    if (probeResponded)
                    {
                        if (logger.IsInfoEnabled)
                        {
                            logger.Info("Downloading from probe");
                        }

                        // Catalog files are AV1Protection.xml for PandaFiles and GenericFiles.xml
                        // for GenericFiles, both matched case-insensitively. CA resources never
                        // count as catalog files.
                        bool isCatalogFile = pandaOrGenericFiles == PandaOrGenericFiles.PandaFiles && fileDescription.ResourcePath.Equals("AV1Protection.xml", StringComparison.OrdinalIgnoreCase)
                                            || pandaOrGenericFiles == PandaOrGenericFiles.GenericFiles && fileDescription.ResourcePath.Equals(GENERIC_FILES_CATALOG_RESOURCE_PATH, StringComparison.OrdinalIgnoreCase);

                        // Counts passes through the loop since the last reset and goes up at the
                        // top of each pass. A catalog file whose download returns false on pass 1
                        // gets one more pass. On pass 2 it falls through to the churn check, and
                        // the catch branch resets the count to 0.
                        int REDOWNLOAD_CATALOG_AND_TEST_AGAIN = 0;



                        // Used only in the CA branch of the catch: it counts endpoint switches and
                        // is capped by the number of probes or by max_endpointsAttempted.
                        int endpointsAttempted = 0;
                        int max_endpointsAttempted = 5;
                        // coming up with a 30 minute "churn window" to get the single endpoint 
                        // back when no other endpoints are present
                        DateTime resetChurnTime = DateTime.Now.Add(THIRTY_MINUTES);

                        while (true)
                        {
                            // Pulls the deadline back to at most thirty minutes ahead if the clock
                            // has moved backwards since it was set.
                            TimeSpan tSpan = resetChurnTime.Subtract(DateTime.Now);
                            // prevent resetChurnTime from being too far in the future
                            if (tSpan > THIRTY_MINUTES)
                            {
                                resetChurnTime = DateTime.Now.Add(THIRTY_MINUTES);
                            }
                            REDOWNLOAD_CATALOG_AND_TEST_AGAIN++;

                            try
                            {
                                // Pings on every pass, including each retry, so a long retry loop
                                // keeps reporting under this thread's key.
                                CriticalThreads.Instance.Ping(criticalthread);

                                bool downloadResource;
                                // CA resources use the overload that takes
                                // DownloadResource.Regular; all other types use the overload
                                // without it. In both cases LocalPath is resolved against the
                                // current directory.
                                if (pandaOrGenericFiles == PandaOrGenericFiles.CA)
                                {
                                    downloadResource = ProbeRepositoryContractRemotingAdapter.Instance.GetRepositoryResourceDownloadInfo(
                                                              payload.Endpoint,
                                                              fileDescription,
                                                              Path.GetFullPath(fileDescription.LocalPath),
                                                              validate,
                                                              criticalthread,
                                                              DownloadResource.Regular);                                   
                                }
                                else
                                {
                                     downloadResource = ProbeRepositoryContractRemotingAdapter.Instance.GetRepositoryResourceDownloadInfo(
                                                              payload.Endpoint,
                                                              fileDescription,
                                                              Path.GetFullPath(fileDescription.LocalPath),
                                                              validate,
                                                              criticalthread);
                                }
                                // Reached only when the call returns without throwing, whether it
                                // returned true or false; the endpoint that answered becomes
                                // current.
                                ApplianceConfig.Instance.ProbeRepositoryEndpoints.SetCurrentEndpoint(payload.Endpoint);

                                if (downloadResource)
                                {
                                    downloaded = true;
                                }
                                else
                                {
                                    try
                                    {
                                        // Removes whatever local file exists. Errors are swallowed
                                        // so that the probe-side delete below still runs.
                                        File.Delete(fileDescription.LocalPath);
                                    }
                                    catch
                                    {
                                    }

                                    // Asks the probe to drop its copy of the resource. An
                                    // exception here is handled by the catch below like any other
                                    // failure.
                                    ProbeRepositoryContractRemotingAdapter.Instance.DeleteRepositoryResource(payload.Endpoint, fileDescription);

                                    // A failed non-catalog file makes the probe delete its catalog
                                    // as well. A failed catalog file is tried once more, on pass 1
                                    // only.
                                    if (!isCatalogFile)
                                    {
                                        DeleteCatalogFile(payload, pandaOrGenericFiles);
                                    }
                                    else if (REDOWNLOAD_CATALOG_AND_TEST_AGAIN < 2)
                                    {
                                        continue;
                                    }

                                    // Past the deadline, the throw is caught below. Outside the CA
                                    // case without D2D support, that branch moves to the next
                                    // endpoint, sees the deadline has passed again, and breaks to
                                    // SIS.
                                    if (DateTime.Now >= resetChurnTime)
                                    {
                                        probeResponded = false;
                                        DownloaderConfig.Instance.SkipProbesUntil = DateTime.Now.Add(ONE_DAY);
                                        throw new Exception(
                                             "Download from Probe Failed");
                                    }
                                }/*else loop*/
                                // Ends the loop on success. It also ends it on a false result
                                // before the deadline: downloaded stays false and probeResponded
                                // stays true, so SIS is skipped and the method returns false.
                                break;
                            }
                            catch (Exception e)
                            {
                                // A CA download that failed on a probe reporting a version below
                                // 8.2 rotates through the other probes without the catalog
                                // re-download.
                                if (pandaOrGenericFiles == PandaOrGenericFiles.CA && !DoesProbeSupportD2D(payload.Endpoint) && ApplianceConfig.Instance.ProbeRepositoryEndpoints != null)
                                {
                                    int numberOfProbes = ApplianceConfig.Instance.ProbeRepositoryEndpoints.Count;
                                    // With only one probe there is nothing to rotate to, so the
                                    // download goes to SIS at once.
                                    if (numberOfProbes == 1)
                                    {
                                        probeResponded = false;
                                        break;
                                    }
                                    ProbeRepositoryEndpoint newEndpoint = ApplianceConfig.Instance.ProbeRepositoryEndpoints.GetNextEndpoint(payload.Endpoint);
                                    payload.Endpoint = newEndpoint;

                                    // The endpoint is switched before this check. With three
                                    // probes, the count goes 0→1→2→3 on the first three failures,
                                    // and the fourth failure meets endpointsAttempted == 3 and
                                    // goes to SIS. The cap of 5 applies when there are more than
                                    // five probes.
                                    if (endpointsAttempted == numberOfProbes || endpointsAttempted == max_endpointsAttempted)
                                    {
                                        probeResponded = false;
                                        break;
                                    }
                                    else
                                    {
                                        endpointsAttempted++;
                                        continue;
                                    }
                                }
                                else
                                {
                                    // For every other failure: re-download the catalog from the
                                    // failing endpoint as a best effort, restart the pass count,
                                    // and move to the next endpoint, falling back to the current
                                    // one when none is returned.
                                    OnDownloadFailureRedownloadCatalog(payload.Endpoint, fileDescription, pandaOrGenericFiles);
                                    REDOWNLOAD_CATALOG_AND_TEST_AGAIN = 0;
                                    payload.Endpoint = ApplianceConfig.Instance.ProbeRepositoryEndpoints.GetNextEndpoint(payload.Endpoint);

                                    if (payload.Endpoint == null)
                                    {
                                        payload.Endpoint = ApplianceConfig.Instance.ProbeRepositoryEndpoints.CurrentEndpoint;
                                    }

                                    // Once the thirty-minute window has passed, probes are given
                                    // up for a day and the download falls through to SIS.
                                    if (DateTime.Now >= resetChurnTime)
                                    {
                                        probeResponded = false;
                                        DownloaderConfig.Instance.SkipProbesUntil = DateTime.Now.Add(ONE_DAY);

                                        if (logger.IsInfoEnabled)
                                        {
                                            logger.Info("Disallowing download from probe for a day");
                                        }
                                        break;
                                    }
                                    // Before the churn deadline the loop goes on with the next
                                    // probe.
                                    continue;
                                }
                            }
                        }
                    }

                    // Reached when no probe was configured, the single probe test failed, or the
                    // retry loop gave up on probes.
                    if (!probeResponded)  //means either there was an error or none responded over a 30min period
                    {

                        if (logger.IsInfoEnabled)
                        {
                            logger.Info("Downloading from SIS");
                        }

                        CriticalThreads.Instance.Ping(criticalthread);
                        // dw.Completed is handed to the client as the completion callback. Wait
                        // then blocks until it fires or until SISDownloadTimeoutMilliseconds
                        // elapse, whichever comes first.
                        DelegateWait dw = new DelegateWait();
                        DownloadStatusInfo info = new DownloadStatusInfo();
                        // CA resources use the third-party SIS client; every other type uses
                        // SISClient.
                        if (pandaOrGenericFiles != PandaOrGenericFiles.CA)
                        {
                            info = SISClient.Instance.Download(fileDescription, new Notification(dw.Completed), validate);
                        }
                        else
                        {
                            info = ThirdPartySISClient.Instance.Download(fileDescription, new Notification(dw.Completed), validate);
                        }

                        int milliseconds = ApplianceConfig.Instance.SISDownloadTimeoutMilliseconds;

                        dw.Wait(milliseconds);

                        // Used only in log text; integer division truncates, so 90500 ms is
                        // reported as 90 seconds.
                        int seconds = milliseconds/1000;

                        // The status is read after the wait, whether or not the callback fired.
                        // Only Completed marks success; each other listed state throws, and the
                        // outer catch wraps it.
                        switch (info.DownloadStatus)
                        {

                            case DownloadStatus.Completed:

                                if (logger.IsInfoEnabled)
                                {
                                    logger.Info("Download from SIS succeeded.");
                                }
                                downloaded = true;

                                break;

                            case DownloadStatus.Downloading:

                                if (logger.IsInfoEnabled)
                                {
                                    logger.InfoFormat("Download timed out ({0} seconds), still downloading", seconds.ToString());
                                }
                                throw new Exception("Download timed out, still downloading");

                            case DownloadStatus.Failed:

                                if (logger.IsInfoEnabled)
                                {
                                    logger.Info("Download failed");
                                }
                                throw new Exception("Download failed");

                            case DownloadStatus.Queued:

                                if (logger.IsInfoEnabled)
                                {
                                    logger.InfoFormat("Download timed out ({0} seconds), still queued", seconds.ToString());
                                }
                                throw new Exception("Download timed out, still queued");

                            case DownloadStatus.Unknown: 
                                if (logger.IsInfoEnabled)
                                {
                                    logger.Info("Download status is unknown");
                                }
                                throw new Exception("Download status is unknown");
                        }
                    }
                    // True only after a probe call returned true or SIS reported Completed.
                    return downloaded;
                }
            }

            catch (System.Exception e)
            {
                //throw the most user freindly message
                throw new RepositoryResourceDownloadException(e.Message, e.InnerException);
            }
            finally 
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("GetResource - end");
                }
            }
    }

        /// <summary>
        /// Returns false only when a version is known for the probe's host and it is below 8.2.0.0.
        /// A null probe or an unknown version counts as supported.
        /// </summary>
        private bool DoesProbeSupportD2D(ProbeRepositoryEndpoint probe)
        {
            bool canDownloadD2D = true;
           
            if (probe != null)
            {
                Version version = ProbeVersionList.GetVersionFromConfig(probe.Host);
                if (version != null)
                {
                    Version version8 = new Version("8.2.0.0");
                    if (version >= version8)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("Probe: {0} with version >= 8.2", probe.Host);
                        }
                    }
                    else
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("Probe: {0} with version < 8.2; No D2D.", probe.Host);
                        }
                        canDownloadD2D = false;
                    }
                    return canDownloadD2D;
                }
                else
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("Probe version was null for {0}.", probe.Host);
                    }
                }
            }
            return canDownloadD2D;
        }

        /// <summary>
        /// Tries the probes in the order PrioritizeProbes returns them and downloads the agent to
        /// downloadPath from the first probe that passes TestProbe and returns true. Returns
        /// NoProbe when no probe is configured or none answers the test, and NoAgent when at least
        /// one answered but none delivered.
        /// </summary>
        public AgentResourceStatus GetResourceAgent(FileDescription fd, string downloadPath)
        {
            var probeRepo = ProbeRepositoryContractRemotingAdapter.Instance;
            var applianceConfig = ApplianceConfig.Instance;

            // Can reorder the shared list first; the returned array is a snapshot of the
            // endpoints.
            var endpoints = this.PrioritizeProbes();
            if ((endpoints == null) || (endpoints.Length == 0))
                return AgentResourceStatus.NoProbe;

            var probeFound = false;
            foreach (var endpoint in endpoints)
            {
                TimeSpan timespan;
                // Probes that fail the test are skipped without any download attempt.
                if (probeRepo.TestProbe(endpoint, out timespan))
                {
                    probeFound = true;
                    var cp = Thread.CurrentThread.Name ?? Thread.CurrentThread.ManagedThreadId.ToString();
                    try
                    {
                        // A false result falls through to the next probe just as an exception
                        // does. Unlike GetResource, this path takes no lock on lockGetResource and
                        // never falls back to SIS.
                        if (probeRepo.GetRepositoryResourceDownloadInfo(endpoint, fd, downloadPath, null, cp, DownloadResource.Agent))
                            return AgentResourceStatus.Downloaded;
                    }
                    catch (Exception)
                    {
                        // After one probe throws, the remaining probes are tried with the same path.
                        if (logger.IsWarnEnabled)
                        {
                            logger.Warn("Agent download from probe failed, trying next probe");
                        }
                    }
                }
            }

            // probeFound records only that some probe passed TestProbe, not that its download
            // worked.
            if (!probeFound)
            {
                return AgentResourceStatus.NoProbe;
            }
            else
            {
                return AgentResourceStatus.NoAgent;
            }


        }


        /// <summary>
        /// Asks the probe to delete its catalog after a non-catalog file failed, then raises the
        /// matching DownloaderConfig flag. Any type other than GenericFiles, CA included, targets
        /// AV1Protection.xml.
        /// </summary>
        private void DeleteCatalogFile(WorkPayload payload, PandaOrGenericFiles pandaOrGenericFiles)
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("Download failed for non catalog file - will ask probe to delete catalog.");
            }

            FileDescription fdCatalogFile;
            if (pandaOrGenericFiles == PandaOrGenericFiles.GenericFiles)
            {
                fdCatalogFile = new FileDescription(GENERIC_FILES_CATALOG_RESOURCE_PATH);
            }
            else
            {
                fdCatalogFile = new FileDescription("AV1Protection.xml");
            }
            // Turns off size and checksum checks on this description, which names the catalog only
            // for deletion.
            fdCatalogFile.VerifySizeAndChecksum = false;
            
            if (logger.IsInfoEnabled)
            {
                logger.Info("Calling probe to delete catalog:" + fdCatalogFile.LocalPath);
            }

            // If this throws, the flag below is not set, and the exception reaches the catch in
            // GetResource's retry loop.
            ProbeRepositoryContractRemotingAdapter.Instance.DeleteRepositoryResource(payload.Endpoint, fdCatalogFile);

            if (logger.IsInfoEnabled)
            {
                logger.Info("Delete catalog call returned - set config delete catalog attribute to true.");
            }

            if (pandaOrGenericFiles == PandaOrGenericFiles.GenericFiles)
            {
                DownloaderConfig.Instance.DeleteGenericFiles = true;
            }
            else
            {
                DownloaderConfig.Instance.DeleteAV1Protection = true;
            }
        }

        /// <summary>
        /// Best-effort catalog refresh after a probe failure. It runs only for resource paths
        /// ending in .zip, .utp, .exe or .EXE, matched case-sensitively, so ".Zip" is skipped. Any
        /// error is logged and ignored.
        /// </summary>
        private void OnDownloadFailureRedownloadCatalog(ProbeRepositoryEndpoint endpoint, FileDescription fd, PandaOrGenericFiles type)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("OnDownloadFailureRedownloadCatalog - begin");
            }

            try
            {
                if ((fd.ResourcePath.EndsWith(".zip")) || (fd.ResourcePath.EndsWith(".utp")) || (fd.ResourcePath.EndsWith(".exe")) || (fd.ResourcePath.EndsWith(".EXE")))
                {
                    FileDescription fdCatalogFile = new FileDescription("AV1Protection.xml");
                    if (type == PandaOrGenericFiles.GenericFiles)
                    {
                        fdCatalogFile = new FileDescription(GENERIC_FILES_CATALOG_RESOURCE_PATH);
                    }
                    fdCatalogFile.VerifySizeAndChecksum = false;
                    // Uses the four-argument overload with no validate callback, and ignores the
                    // result.
                    ProbeRepositoryContractRemotingAdapter.Instance.GetRepositoryResourceDownloadInfo(endpoint, fdCatalogFile, Path.GetFullPath(fdCatalogFile.LocalPath), null);
                }
            }
            catch (Exception e)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("OnDownloadFailureRedownloadCatalog (Ignoring eror, it is best effort)-" + e.Message);
                }
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("OnDownloadFailureRedownloadCatalog - end");
            }
        }
        /// <summary>
        /// Under lockProbList, reorders the shared probe list at most once every six hours when
        /// more than one probe is configured. Returns a snapshot array of the endpoints, or null
        /// when there is no endpoint collection.
        /// </summary>
        private ProbeRepositoryEndpoint[] PrioritizeProbes()
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("PrioritizeProbes - begin");
            }

            ProbeRepositoryEndpoint[] tempEndpoints = null;
            bool lockTaken = false;
            try
            {

                // The lock is released in the finally only if Enter actually took it.
                Monitor.Enter(lockProbList, ref lockTaken);
                
                // passing this to use a Ping function from SCH
                string cp = Thread.CurrentThread.Name;

                // Not prioritizing if there is only one probe
                if (ApplianceConfig.Instance.ProbeRepositoryEndpoints != null && ApplianceConfig.Instance.ProbeRepositoryEndpoints.Count > 1)
                {
                    // A missing timestamp becomes DateTime(1, 1, 1), so the first call always
                    // prioritizes.
                    if (!DownloaderConfig.Instance.EndpointPrioritizeDateTime.HasValue)
                    {
                        DownloaderConfig.Instance.EndpointPrioritizeDateTime = new DateTime(1, 1, 1);
                    }
                    DateTime epd = DownloaderConfig.Instance.EndpointPrioritizeDateTime.Value;

                    // Runs when at least six hours have passed since the last stamp.
                    if ((epd.Add(new TimeSpan(6, 0, 0))) <= DateTime.Now)
                    {
                        // Stamped before any probe is tested, so a slow or failing round still
                        // waits six hours before the next one.
                        DownloaderConfig.Instance.EndpointPrioritizeDateTime = DateTime.Now;
                        if (logger.IsInfoEnabled)
                        {
                            logger.Info("Prioritizing probe endpoints");
                        }

                        List<ProbeRepositoryEndpoint> endPoints = new List<ProbeRepositoryEndpoint>();
                        endPoints.AddRange(ApplianceConfig.Instance.ProbeRepositoryEndpoints.ToArray());

                        // Parallel lists that share indexes with endPoints. Removing the same
                        // index from all three keeps them aligned.
                        List<bool> status = new List<bool>();
                        List<TimeSpan> times = new List<TimeSpan>();
                        foreach (var endpoint in endPoints)
                        {
                            CriticalThreads.Instance.Ping(cp);
                            TimeSpan t;
                            bool s = ProbeRepositoryContractRemotingAdapter.Instance.TestProbe(endpoint, out t);
                            status.Add(s);
                            times.Add(t);
                        }

                        // the new endpoint list
                        List<ProbeRepositoryEndpoint> newEndpoints = new List<ProbeRepositoryEndpoint>();
                        //prioritizing probes
                        while (endPoints.Count > 0)
                        {
                            // Each pass takes the first probe that failed its test; if none
                            // failed, it takes the slowest probe that responded. The new list
                            // therefore holds failed probes first, then responders from slowest to
                            // fastest. Example: A ok 200 ms, B down, C ok 50 ms gives the order B,
                            // A, C. Ties, and all-zero times, keep the earliest index.
                            TimeSpan slowProbeTime = new TimeSpan();
                            int slowProbeIndex = 0;

                            for (int i = 0; i < endPoints.Count; i++)
                            {
                                if (status[i])
                                {
                                    if (times[i] > slowProbeTime)
                                    {
                                        slowProbeTime = times[i];
                                        slowProbeIndex = i;
                                    }
                                }
                                else
                                {
                                    slowProbeIndex = i;
                                    break;
                                }
                            }

                            // add the "new" slow probe to the new endpoints list
                            newEndpoints.Add(endPoints[slowProbeIndex]);
                            endPoints.RemoveAt(slowProbeIndex);
                            status.RemoveAt(slowProbeIndex);
                            times.RemoveAt(slowProbeIndex);

                        }

                        // Applies the order one endpoint at a time. The last call sets the fastest
                        // responder, or the last listed probe when none responded.
                        foreach (var endpoint in newEndpoints)
                        {
                            ApplianceConfig.Instance.ProbeRepositoryEndpoints.SetCurrentEndpoint(endpoint);
                        }

                        // Saves ApplianceConfig after the new order has been applied.
                        ApplianceConfig.Instance.Save();

                    }
                }
                else
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.Info("Probe endpoint prioritization unnecessary");
                    }
                }
                                
                //intializing endpoints
                if (ApplianceConfig.Instance.ProbeRepositoryEndpoints != null)
                {
                    // Taken on every call, whether or not any reordering happened.
                    tempEndpoints = ApplianceConfig.Instance.ProbeRepositoryEndpoints.ToArray();
                }
            }
            finally 
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockProbList);
                }
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("PrioritizeProbes - end");
            }
            return tempEndpoints;
        }
        #endregion

        /// <summary>
        /// Makes sure the generic files catalog is present and passes verification. It downloads
        /// the catalog through GetResource when needed, records the outcome in
        /// DownloaderConfig.IsGenericFilesCatalogDownloadFailed, and throws when the download
        /// fails.
        /// </summary>
        public void UpdateCatalogGenericFiles()
        {
            WorkPayload payload = new WorkPayload();
            if (logger != null && logger.IsDebugEnabled)
            {
                logger.Debug("Entering UpdateCatalogGenericFiles");
            }

            FileDescription fdMainCatalogFile = new FileDescription(GENERIC_FILES_CATALOG_RESOURCE_PATH);
            fdMainCatalogFile.VerifySizeAndChecksum = false;

            string fullPath;

            // A pending delete request, raised by DeleteCatalogFile, removes the catalog from the
            // temp folder. The flag is cleared only if the delete did not throw.
            if (DownloaderConfig.Instance.DeleteGenericFiles)
            {
                try
                {
                    //get temp folder path
                    fullPath = Path.Combine(Utility.GetTempFolder(), GENERIC_FILES_CATALOG_RESOURCE_PATH);
                    FileIOHelper.Delete(fullPath);
                    
                    DownloaderConfig.Instance.DeleteGenericFiles = false;
                }
                catch
                {
                }
            }

            //If a valid version exists, then we can return.
            bool needtodownload = false;
            // Download when the description is not valid, or when it is valid but verification
            // fails.
            if (!fdMainCatalogFile.IsValid)
            {
                needtodownload = true;
            }
            else
            {
                if (!VerifyCatalogGenericFiles())
                {
                    needtodownload = true;
                }
            }
            
            if (needtodownload)
            {
                if (logger != null && logger.IsInfoEnabled)
                {
                    logger.Info("Downloading the GenericFiles catalog file.");
                }
                
                bool catalogDownloadSuccess = false;
                try
                {
                     // Passes VerifyCatalogGenericFiles as the validate callback to the probe or
                     // SIS download.
                     catalogDownloadSuccess = Instance.GetResource(payload,
                                                                  fdMainCatalogFile, 
                                                                  new Func<bool>(this.VerifyCatalogGenericFiles), PandaOrGenericFiles.GenericFiles);
                }
                finally
                {
                    // Runs even when GetResource throws; catalogDownloadSuccess is then still
                    // false, so the failure flag is set and saved before the exception propagates.
                    if (!catalogDownloadSuccess)
                    {
                        DownloaderConfig.Instance.IsGenericFilesCatalogDownloadFailed = true;
                    }
                    else
                    {
                        DownloaderConfig.Instance.IsGenericFilesCatalogDownloadFailed = false;
                    }
                    DownloaderConfig.Instance.Save();
                    if (logger != null && logger.IsInfoEnabled)
                    {
                       logger.Info("IsGenericFilesCatalogDownloadFailed: " + DownloaderConfig.Instance.IsGenericFilesCatalogDownloadFailed);
                    }
                }
                
                if (!catalogDownloadSuccess)
                {
                    throw new Exception("Failed to download GenericFiles catalog");
                }
            }
            else
            {
                // Clears the failure flag and saves it when no download was needed.
                DownloaderConfig.Instance.IsGenericFilesCatalogDownloadFailed = false;
                DownloaderConfig.Instance.Save();
                if (logger != null && logger.IsInfoEnabled)
                {
                    logger.Info("Main catalog file already exists and is up to date - no need to download it.");
                }
            }
           
            if (logger != null && logger.IsDebugEnabled)
            {
                logger.Debug("Exiting UpdateCatalogGenericFiles");
            }
        }
        /// <summary>
        /// Returns true if the Catalog is new- no errors
        /// Returns false if the Catalog is invalid or not as expected
        /// Catch standard exceptions
        /// </summary>
        /// <returns></returns>
        private bool VerifyCatalogGenericFiles() 
        {
            // Returns true whenever GenericFilesXml can be built from the temp folder; the two
            // timestamps are only logged. Returns false only when an exception is thrown.
            if (logger.IsInfoEnabled)
            {
                logger.Info("VerifyCatalogGenericFiles - begin");
            }
            try
            {
                //Get the empty catalog files for all
                GenericFilesXml genericFilesXml = new GenericFilesXml(Utility.GetTempFolder());

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("ApplianceConfig.Instance.GenericFilesTimestamp = {0}", ApplianceConfig.Instance.GenericFilesTimestamp);
                }
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("genericFilesXml.TimeStamp = {0}", genericFilesXml.TimeStamp);
                }

                bool valid = true;
                if(logger.IsInfoEnabled)
                {
                    logger.InfoFormat("VerifyCatalogGenericFiles returning {0}", valid);
                }
                return valid;
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Exception caught verifying catalog in VerifyCatalogGenericFiles(). Returning false.  Exception: ", e);
                }
                return false;
            }
            finally
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("VerifyCatalogGenericFiles - end");
                }
            }
        }
        /// <summary>
        /// Starts with one retry, so GetResource is called at most twice for a file that is not
        /// valid.
        /// </summary>
        public void GetGenericFile(FileDescription fd)
        {
            Object tag = new WorkPayload();
            GetGenericFile(fd, ref tag, 1);
        }
        /// <summary>
        /// Retries by recursion while GetResource returns false, passing the same tag. An exception
        /// from GetResource is not retried.
        /// </summary>
        private void GetGenericFile(FileDescription fd, ref Object tag, int retries)
        {
            if (logger != null && logger.IsDebugEnabled)
            {
                logger.Debug("Entering GetGenericFile");
            }

            try
            {
                // The tag must hold a WorkPayload; any other object throws ArgumentException.
                WorkPayload payload = tag as WorkPayload;
                if (payload == null) throw new ArgumentException("Invalid argument", "tag");

                //if the files are not there...go get em.
                if (!fd.IsValid)
                {
                    if (logger != null && logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("Downloading Generic File: ({0})", fd.ResourcePath);
                    }
                    // The retry reuses the same payload, so any endpoint the first attempt left in
                    // it is used again without a fresh TestProbe. A file that is already valid is
                    // left alone.
                    if (!Instance.GetResource(payload, fd, PandaOrGenericFiles.GenericFiles))
                    {
                        // With retries used up, a second false result becomes an exception naming
                        // the resource.
                        if (retries == 0)
                        {
                            throw new System.Exception(string.Format("Failed to download Generic File: ({0})", fd.ResourcePath));
                        }
                        else
                        {
                            retries--;
                            GetGenericFile(fd, ref tag, retries);
                            return;
                        }
                    }
                }
            }
            finally
            {
                if (logger != null && logger.IsDebugEnabled)
                {
                    logger.Debug("Exiting GetGenericFile");
                }
            }

        }
    }
}

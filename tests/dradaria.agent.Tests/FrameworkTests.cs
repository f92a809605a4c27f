using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.Communication.APC.ClientSide;
using dradaria.agent.framework.Communication.APC.ServerSide;
using dradaria.agent.framework.cache;
using dradaria.agent.framework.Configuration;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.wmi.common;
using ManagementServer;
using QTaskScheduler;
using Quartz;
using Xunit;

namespace dradaria.agent.Tests
{
  /// <summary>
  /// The attribute names the file and its ..\config folder; Path exposes the resolved FilePath so
  /// the test can read and delete what Save wrote.
  /// </summary>
  [ConfigurationFile("FrameworkTestSettings.xml", @"..\config")]
  public class FrameworkTestSettings : ConfigurationFile
  {
    /// <summary>
    /// The initializer is the value before Load; after a round trip it must have been replaced by
    /// the saved one.
    /// </summary>
    [ConfigurationItem] public string ServerName { get; set; } = "default";
    [ConfigurationItem] public int Port { get; set; }
    /// <summary>
    /// The true flag, the string and the CurrentUser scope ask for this item to be stored
    /// protected, which the test checks by looking for its plain text in the file.
    /// </summary>
    [ConfigurationItem(true, "framework-test", DataProtectionScope.CurrentUser)] public string Password { get; set; }

    public string Path
    {
      get { return FilePath; }
    }
  }

  public class FrameworkTests
  {
    [Fact]
    public void ConfigurationFileSavesAndLoadsItemsWithTheEncryptedOneProtected()
    {
      // Save writes the file and the raw text is then read: ServerName must appear as a plain
      // element and the password nowhere in readable form.
      var saved = new FrameworkTestSettings { ServerName = "mms.local", Port = 8443, Password = "s3cret!" };
      saved.Save();
      var text = File.ReadAllText(saved.Path);
      Assert.Contains("<ServerName>mms.local</ServerName>", text);
      Assert.DoesNotContain("s3cret!", text);

      // A new instance, so the values asserted below can only have come from disk and not from the
      // saved object.
      var loaded = new FrameworkTestSettings();
      loaded.Load();
      Assert.Equal("mms.local", loaded.ServerName);
      Assert.Equal(8443, loaded.Port);
      Assert.Equal("s3cret!", loaded.Password);
      File.Delete(saved.Path);
    }

    /// <summary>
    /// Each row gives the expression, the expected return code and the expected result. "8 2 -"
    /// gives 6 and "8 2 /" gives 4, so the operand pushed first is the left one. Blank input
    /// returns -2 and a doubled space returns -4, and both leave the result at -1.
    /// </summary>
    [Theory]
    [InlineData("8 2 -", 0, 6.0)]
    [InlineData("8 2 /", 0, 4.0)]
    [InlineData("3 4 + 2 *", 0, 14.0)]
    [InlineData("   ", -2, -1.0)]
    [InlineData("3  4 +", -4, -1.0)]
    public void RPNCalculationFollowsOperandOrderAndReportsBadInput(string rpn, int code, double value)
    {
      // The result starts at 0, so the -1 in the failing rows must have been written by Calculate
      // itself.
      double result = 0;
      Assert.Equal(code, new RPNCalculation().Calculate(rpn, ref result));
      // Compared to six decimal places, which absorbs floating-point noise from the division rows.
      Assert.Equal(value, result, 6);
    }

    [Fact]
    public void RemoteTaskScheduledThroughQSchedulerUtilFiresItsJob()
    {
      // The TaskID becomes the job's name, which is why it is checked below as the string "4242".
      var request = new DTORequest { TaskID = 4242 };
      // One run-once schedule with empty schedule text and no extra data, so exactly one firing is
      // expected.
      request.Schedules = new[] { new DTO_Request_Schedule(Keys.SCHEDULER_RUN_ONCE, string.Empty, null) };
      JobExecutionContext fired = null;
      var done = new ManualResetEvent(false);
      var listener = new QJobListener();
      // The handler keeps the firing context and releases the wait. It is attached before the
      // scheduler starts, so the first firing cannot be missed.
      listener.NewTriggerReceived += context => { fired = context; done.Set(); };

      // Adding must succeed before the scheduler starts, since the wait below only ends on a
      // firing.
      Assert.True(QSchedulerUtil.AddTask2QSchedule(request, "RemoteExecution"));
      // Starts the process-wide scheduler with the listener and no start delay.
      QuartzExtended.Instance.StartSchedular(listener, TimeSpan.Zero);
      try
      {
        Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)));
        Assert.Equal("4242", fired.JobDetail.Name);
        // Assert.Same checks that the job data map holds the very request object under the
        // helper's key.
        Assert.Same(request, fired.JobDetail.JobDataMap[QSchedulerUtil.JobDataMap_DTORequest]);
      }
      finally
      {
        // The scheduler is a process-wide singleton, so it is stopped even when an assertion
        // fails.
        QuartzExtended.Instance.StopSchedular(false);
      }
    }

    [Fact]
    public void TriggeredThreadRunsAnItemOnceWhenItsNotificationThrows()
    {
      var ran = new List<object>();
      var secondRan = new ManualResetEvent(false);
      var worker = new TriggeredThreadUsingDelegates("FrameworkTests notification throws");
      // The handler records every item it is given. Waiting for "second" proves the worker went on
      // after the first item's notification threw.
      worker.ExecuteTask += arg =>
      {
        lock (ran) ran.Add(arg);
        if ("second".Equals(arg)) secondRan.Set();
      };
      // Only the first item carries a notification, and that notification throws; the second has
      // none.
      worker.Enqueue("first", () => { throw new InvalidOperationException("notification failed"); });
      worker.Enqueue("second");
      worker.Start();
      try
      {
        Assert.True(secondRan.WaitOne(TimeSpan.FromSeconds(10)));
        // Both items ran once and in queue order; running the first again would have added a third
        // entry.
        lock (ran) Assert.Equal(new object[] { "first", "second" }, ran);
      }
      finally
      {
        worker.Stop();
      }
    }

    [Fact]
    public void TriggeredThreadOfTResultPassesOnOnlyTheResultItsHandlerReports()
    {
      var results = new List<int>();
      var lastDone = new ManualResetEvent(false);
      // The generic worker gives each handler a callback for reporting a result, and an item's own
      // delegate should get only what was reported while that item ran.
      var worker = new TriggeredThreadUsingDelegates<int>("FrameworkTests result");
      // Reports 42 for every item.
      worker.ExecuteTask += (arg, notify) => notify(42);
      // Only the first item's delegate collects results. The last one only signals, so once it has
      // run the list must hold one 42.
      worker.Enqueue("first", result => { lock (results) results.Add(result); });
      worker.Enqueue("last", result => lastDone.Set());
      worker.Start();
      try
      {
        Assert.True(lastDone.WaitOne(TimeSpan.FromSeconds(10)));
        lock (results) Assert.Equal(new[] { 42 }, results);
      }
      finally
      {
        worker.Stop();
      }
    }

    public enum Work { Scan }

    [Fact]
    public void EnqueueReplaceHandsTheItemToAnIdleWorkerWithoutWaitingOutItsStartTimeout()
    {
      var ran = new ManualResetEvent(false);
      // Worker keyed by the one-value Work enum, so EnqueueReplace has a single key to replace.
      var worker = new SimpleGenericEnumTTUD<Work>("FrameworkTests replace");
      worker.ExecuteTask += arg => ran.Set();
      worker.Start();
      try
      {
        // Times only the EnqueueReplace call: four seconds or more means it waited out a start
        // timeout instead of handing the item to the idle worker.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        worker.EnqueueReplace(Work.Scan);
        Assert.True(watch.ElapsedMilliseconds < 4000, watch.ElapsedMilliseconds + " ms");
        // The item must then actually run.
        Assert.True(ran.WaitOne(TimeSpan.FromSeconds(10)));
      }
      finally
      {
        worker.Stop();
      }
    }

    [Fact]
    public void ProcessMonitorLetsAProcessEndWithinItsTimeout()
    {
      // Runs sleep for two seconds, so the process ends on its own within the monitor's limit.
      var process = System.Diagnostics.Process.Start("sleep", "2");
      // A one-element array lets the callback, which may run on another thread, hand its result
      // back.
      var result = new ProcessMonitorResult[1];
      var done = new ManualResetEvent(false);
      var monitor = new ProcessMonitor(1, process.Id, 10, new AgentLog(log4net.LogManager.GetLogger(typeof(FrameworkTests))));
      monitor.StartMonitoring(r => { result[0] = r; done.Set(); });
      Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)));
      // Exit code 0 is sleep's own normal exit.
      Assert.Equal(0, result[0].GetExitCode());
    }

    [Fact]
    public void WMIConnectionToAnotherHostIsNotAnsweredByThisMachine()
    {
      // The local lookup must give a real architecture, so OSUnknown below cannot come from WMI
      // failing everywhere.
      Assert.NotEqual(WMIHelper.OSArchitecture.OSUnknown, WMIHelper.GetOSArchitecture());
      // A host other than this machine, with null credentials, must give OSUnknown and not the
      // local machine's answer.
      Assert.Equal(WMIHelper.OSArchitecture.OSUnknown, WMIHelper.GetOSArchitecture("remote-host.example", null, null));
    }

    [Fact]
    public void ExecuteProcessWritesAShorterExecutableOverALongerOneWhole()
    {
      // A unique temp script name keeps repeated runs from sharing a file.
      string path = Path.Combine(Path.GetTempPath(), "FrameworkTests-" + Guid.NewGuid().ToString("N") + ".sh");
      // The old script is longer than the new one and exits 7, so any leftover tail would change
      // both the output and the exit code.
      File.WriteAllText(path, "#!/bin/sh\necho old-script-output-that-is-long\nexit 7\n");
      // WaitForExit makes sure the file is executable before it is overwritten and run.
      System.Diagnostics.Process.Start("chmod", "+x " + path).WaitForExit();
      try
      {
        // Writes the shorter script's bytes over the existing file and runs it.
        ProcessReturnInfo info = ProcessUtil.ExecuteProcess(System.Text.Encoding.ASCII.GetBytes("#!/bin/sh\necho new\n"), path, null, 10000);
        Assert.Equal(0, info.ExitCode);
        // Exactly "new\n" together with exit code 0 shows that the file now holds only the new
        // script.
        Assert.Equal("new\n", info.StandartOutput);
      }
      finally
      {
        File.Delete(path);
      }
    }

    [Fact]
    public void GZipWebRequestKeepsTheHttpErrorWhenItsBodyIsNotXml()
    {
      // A free local port so the listener does not clash with any other server in the run.
      string prefix = "http://127.0.0.1:" + ManagementServerTests.FreePort() + "/";
      var listener = new System.Net.HttpListener();
      listener.Prefixes.Add(prefix);
      listener.Start();
      // Answers the one request it gets with status 503 and a plain-text body that is not XML.
      listener.BeginGetContext(ar =>
      {
        System.Net.HttpListenerContext context = listener.EndGetContext(ar);
        byte[] body = System.Text.Encoding.ASCII.GetBytes("Service Unavailable");
        context.Response.StatusCode = 503;
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
      }, null);
      try
      {
        var request = new GZipWebRequest(System.Net.WebRequest.Create(prefix + "dms/services/ServerMMS"));
        // The wrapper must throw the WebException for the HTTP error rather than a failure from
        // parsing the non-XML body.
        var error = Assert.Throws<System.Net.WebException>(() => request.GetResponse());
        // The ProtocolError status means the server's HTTP error reached the caller.
        Assert.Equal(System.Net.WebExceptionStatus.ProtocolError, error.Status);
      }
      finally
      {
        // Stopping in finally frees the port even when an assertion fails.
        listener.Stop();
      }
    }
  }

  /// <summary>
  /// Framework jobs that talk to the management server, run against the stand-in in an
  /// application domain whose base folder is a temp bin, so the config singletons read the
  /// ..\config written here and every test gets its own.
  /// </summary>
  public class ServerFrameworkTests
  {
    /// <summary>
    /// Created inside the test domain and called through a remoting proxy, so every method returns
    /// plain values that can cross the domain boundary.
    /// </summary>
    public class Agent : MarshalByRefObject
    {
      /// <summary>
      /// Queues a scan result and an empty remote execution response, lets the cache spool what it
      /// takes, then resends the spooled data. The string joins five values: whether a cache file
      /// exists, how many items stay queued, whether the status is Normal after a session is
      /// fetched, what the send returned, and whether a cache file remains.
      /// </summary>
      public string SpoolAndResend()
      {
        Queue queue = new Queue();
        queue.Enqueue(new DTOResponse(new[] { new T_Data { TaskID = 5001, LocalScanTime = "2024-01-01 10:00:00", Cooked = new[] { new T_Cooked { CookedData = "disk=42" } } } }));
        // The empty remote execution response that the test expects to stay in the queue.
        queue.Enqueue(new DTOResponse(new T_RemoteExecutionTaskResult[0], 9));
        DataPersistenceManager cache = DataPersistenceManager.getInstance();
        // Passed by ref; afterwards the queue holds what was not written to cache files.
        cache.submitToCache(ref queue);
        bool spooled = cache.HasCacheFiles("Cache_*.xml");
        StatusMachine.Instance.GetSessionId(ServerProxyType.ScanTask);
        return string.Join("|", spooled, queue.Count, StatusMachine.Instance.Status == AgentStatus.Normal, cache.SendPersistedData(), cache.HasCacheFiles("Cache_*.xml"));
      }

      /// <summary>
      /// Pings, or registers, against a port no one listens on; true when the call comes back.
      /// </summary>
      public bool CallEndsWithTheServerDown(bool register)
      {
        // A free port that nobody listens on, so every connection attempt fails.
        ServerConfig.Instance.Port = ManagementServerTests.FreePort();
        // The call runs on a background thread, so a hang shows up as a timed-out Join instead of
        // blocking the test, and cannot keep the process alive.
        Thread call = new Thread(() =>
        {
          int id, wait;
          string message;
          if (register)
            ServerProxy.Instance.applianceSelfRegistration(new T_ApplianceRegistration(), out id, out wait, out message);
          else
            ServerProxy.Instance.Ping(ServerProxyType.ScanTask);
        });
        call.IsBackground = true;
        call.Start();
        // True only if the call returns within 60 seconds, whatever its outcome.
        return call.Join(TimeSpan.FromSeconds(60));
      }

      /// <summary>
      /// A probe repository on two ports with their own keys and a proxy to each; the first proxy
      /// is then called with the first port's key.
      /// </summary>
      public string FirstProxyAfterASecondOneIsMade()
      {
        // Both server channels publish the same object name, so only the port tells them apart.
        string name = ProbeRepositoryContractRemotingAdapter.OBJECT_NAME;
        int first = ManagementServerTests.FreePort(), second = ManagementServerTests.FreePort();
        var probe = new ProbeRepositoryServerCalls();
        probe.SetProbeAppDomain(AppDomain.CurrentDomain);
        // The two channels differ only in port and key.
        probe.AllowBranovikChannel(first, 10000, 5, "key", false, name, typeof(ProbeRepositoryServerCalls));
        probe.AllowBranovikChannel(second, 10000, 5, "other key", false, name, typeof(ProbeRepositoryServerCalls));
        var calls = new ProbeRepositoryClientCalls();
        // The client channel uses the first port's key, so only the first server can answer it.
        calls.AllowBranovikChannel(ManagementServerTests.FreePort(), 10000, "key");
        ProbeRepositoryServerCalls toFirst = calls.GetInterface("127.0.0.1", first, name);
        // The second proxy is made and dropped; making it must not redirect the first proxy to the
        // second port.
        calls.GetInterface("127.0.0.1", second, name);
        // Only a first proxy still aimed at the first port gets the message the test expects, one
        // starting "Probe repository on".
        return toFirst.GetServerMessage();
      }

      public bool SubmitAssets(string process)
      {
        // Two CIM tables, keyed by DeviceID and by Name. The disk row is the same on every call,
        // and the process row holds the caller's name.
        T_CimData disks = CimHelper.MakeTable("LogicalDisk", new[] { "DeviceID", "Size" }, new[] { "DeviceID" }, new[] { new Dictionary<string, string> { { "DeviceID", "C:" }, { "Size", "100" } } });
        T_CimData processes = CimHelper.MakeTable("Process", new[] { "Name" }, new[] { "Name" }, new[] { new Dictionary<string, string> { { "Name", process } } });
        bool sent;
        // Submits one asset for appliance 1001 under interval-based scheduling; sent reports
        // whether data was sent.
        ServerProxy.Instance.submitAssetDiscoTask(new[] { new T_AssetData { name = "host1", primaryIP = "10.0.0.5", cimData = new[] { disks, processes } } },
          1001, 77, true, null, true, Keys.SCHEDULER_INTERVAL_BASED, out sent);
        return sent;
      }
    }

    /// <summary>
    /// Runs the agent calls against a stand-in serving appliance 1001 (an asset-only agent, so
    /// asset data goes under its one session) and hands the appliance's received\ folder on.
    /// </summary>
    private static void Run(Action<Agent, string> test)
    {
      string root = Path.Combine(Path.GetTempPath(), "fw-test-" + Guid.NewGuid().ToString("N"));
      string received = Path.Combine(root, "data", "appliances", "1001", "received");
      Directory.CreateDirectory(Path.Combine(root, "data", "appliances", "1001"));
      Directory.CreateDirectory(Path.Combine(root, "bin"));
      Directory.CreateDirectory(Path.Combine(root, "config"));
      // Copies every file of the runner's base folder so the new domain loads the same assemblies
      // from root\bin and finds ..\config at root\config.
      foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
      {
        File.Copy(file, Path.Combine(root, "bin", Path.GetFileName(file)));
      }
      int port = ManagementServerTests.FreePort();
      File.WriteAllText(Path.Combine(root, "config", "ServerConfig.xml"),
        "<ServerConfig><ServerIP>127.0.0.1</ServerIP><Port>" + port + "</Port><Protocol>http</Protocol><AgentSessionId>0</AgentSessionId></ServerConfig>");
      // Appliance 1001 matches the appliance folder created above.
      File.WriteAllText(Path.Combine(root, "config", "ApplianceConfig.xml"), "<ApplianceConfig><ApplianceID>1001</ApplianceID><DeployType>Simple</DeployType></ApplianceConfig>");
      StandInServer server = new StandInServer(port, Path.Combine(root, "data"));
      server.Start();
      // With root\bin as the domain's base, settings singletons created inside it read root\config
      // and not the runner's own.
      AppDomain domain = AppDomain.CreateDomain("fw-agent", null, new AppDomainSetup { ApplicationBase = Path.Combine(root, "bin") });
      try
      {
        // CreateInstanceAndUnwrap builds Agent in the new domain and returns a proxy to it.
        test((Agent)domain.CreateInstanceAndUnwrap(typeof(Agent).Assembly.FullName, typeof(Agent).FullName), received);
      }
      finally
      {
        // The domain is unloaded first so the agent stops using the server and the files before
        // the server stops and the tree is deleted.
        AppDomain.Unload(domain);
        server.Stop();
        Directory.Delete(root, true);
      }
    }

    [Fact]
    public void SpooledScanResultIsResentToTheServerAndItsCacheFileDeleted()
    {
      Run((agent, received) =>
      {
        // The remote execution response stays queued; the scan result goes to a cache file.
        Assert.Equal("True|1|True|True|False", agent.SpoolAndResend());
        // Single fails unless exactly one task submission arrived, and that one must be the resent
        // scan result.
        string submission = Directory.GetFiles(received, "*TaskSubmit*.xml").Select(File.ReadAllText).Single();
        Assert.Contains("<TaskID>5001</TaskID>", submission);
        Assert.Contains("disk=42", submission);
      });
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PingAndRegistrationEndWhenTheServerCannotBeReached(bool register)
    {
      // Both a ping and a registration must return within the minute.
      Run((agent, received) => Assert.True(agent.CallEndsWithTheServerDown(register)));
    }

    [Fact]
    public void ProbeRepositoryProxiesKeepTheirOwnPort()
    {
      Run((agent, received) => Assert.StartsWith("Probe repository on", agent.FirstProxyAfterASecondOneIsMade()));
    }

    [Fact]
    public void RecurringAssetSubmissionSendsOnlyTheChangedTableWithRecords()
    {
      Run((agent, received) =>
      {
        // The first submission sends both tables; the second changes only the Process row.
        Assert.True(agent.SubmitAssets("init"));
        Assert.True(agent.SubmitAssets("sshd"));
        // Files are sorted by ordinal name, and each one becomes "table=count", where count is the
        // number of recordid elements in that table's cimRecords.
        string[] sent = Directory.GetFiles(received, "*AssetDiscoJobSubmit.xml").OrderBy(f => f, StringComparer.Ordinal).Select(f =>
          string.Join(",", XDocument.Load(f).Descendants().Where(e => e.Name.LocalName == "cimTableName").Select(e =>
            e.Value + "=" + e.Parent.Elements().Where(r => r.Name.LocalName == "cimRecords").SelectMany(r => r.Descendants()).Count(d => d.Name.LocalName == "recordid")))).ToArray();
        // LogicalDisk=0 in the second file: the unchanged table is listed with no records, while
        // Process carries its new row.
        Assert.Equal(new[] { "LogicalDisk=1,Process=1", "LogicalDisk=0,Process=1" }, sent);
      });
    }
  }
}

/*
 * Runs the agent service end to end against StandInServer and also checks several agent helpers
 * directly. Each test gets a fresh temp folder, which is also published through
 * SERVICE_CONTROL_STANDIN_DIR for the whole test; the service tests write their services.txt table
 * there. RunAgent lays out a bin, modules, persistence and config tree, starts AgentService inside
 * its own AppDomain through AgentInItsDomain, and polls a caller's predicate. It then reads the
 * action task table, stops the service and unloads the domain. StandInServer serves a copy of
 * SampleData and logs each call to calls.log, and most assertions read that log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Soap;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using dradaria.agent.controller;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.amt;
using dradaria.agent.framework.Configuration;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.IntegratedBackupMaintenance;
using dradaria.agent.UpdateClient;
using ManagementServer;
using Xunit;
using Keys = dradaria.agent.framework.util.Keys;

namespace dradaria.agent.Tests
{
  /// <summary>
  /// Tests in this collection run one at a time because each one changes the process-wide
  /// SERVICE_CONTROL_STANDIN_DIR, and some start servers, processes and services that would collide
  /// if run in parallel.
  /// </summary>
  [CollectionDefinition("AgentService", DisableParallelization = true)]
  public class AgentServiceCollection
  {
  }

  [Collection("AgentService")]
  public class AgentServiceTests : IDisposable
  {
    /// <summary>
    /// xUnit builds a new instance for each fact, so each test gets its own folder; the "N" format
    /// gives 32 hex digits with no hyphens.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before the constructor overwrites it so that Dispose can restore it; if the
    /// variable was unset this is null, and setting null in Dispose removes it again.
    /// </summary>
    private readonly string _savedServiceDir = Environment.GetEnvironmentVariable("SERVICE_CONTROL_STANDIN_DIR");

    public AgentServiceTests()
    {
      Directory.CreateDirectory(_dir);
      Environment.SetEnvironmentVariable("SERVICE_CONTROL_STANDIN_DIR", _dir);
    }

    public void Dispose()
    {
      Environment.SetEnvironmentVariable("SERVICE_CONTROL_STANDIN_DIR", _savedServiceDir);
      Directory.Delete(_dir, true);
    }

    /// <summary>
    /// The agent service in an application domain whose base directory is a temp bin folder, so
    /// its settings singletons read that folder's ..\config and it loads modules from ..\modules.
    /// </summary>
    public class AgentInItsDomain : MarshalByRefObject
    {
      /// <summary>
      /// Runs when the instance is created inside the new domain, so AgentService and every static
      /// it touches belong to that domain. The type is looked up by name in AgentController's
      /// assembly.
      /// </summary>
      private readonly object _service = Activator.CreateInstance(typeof(AgentController).Assembly.GetType("dradaria.agent.AgentService"));

      public void Call(string serviceMethod, params object[] args)
      {
        // Finds only non-public instance methods; args becomes the argument array as is, so a
        // method taking one string[] needs it wrapped in an object[] by the caller.
        _service.GetType().GetMethod(serviceMethod, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_service, args);
      }

      public Hashtable ActionTaskTable()
      {
        // Runs inside the agent's domain, so it reads that domain's table; the Hashtable is
        // serializable, not marshal-by-ref, so the caller receives a copy.
        return new RemotingObject().GetActionTaskTable();
      }
    }

    [Fact]
    public void AgentServiceRunsTheServersScanTaskThroughItsModuleFetchesItsActionsAndSaysSessionQuitOnStop()
    {
      // data is the server side, fed from SampleData; root is the agent tree that RunAgent lays
      // out.
      string data = Path.Combine(_dir, "server"), root = Path.Combine(_dir, "agent");
      CopyFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleData"), data, SearchOption.AllDirectories);
      // Appliance 1001 matches the ApplianceID that LayOutAgent writes, so the server's
      // RemediationActionList reply carries action 7001, which the agent should turn into an
      // action task.
      File.WriteAllText(Path.Combine(data, "appliances", "1001", "remediations.xml"),
        "<ArrayOfT_Action><T_Action><ActionID>7001</ActionID><ActionName>Restart spooler</ActionName><ActionType>restartservice</ActionType></T_Action></ArrayOfT_Action>");
      Hashtable actions;
      int port = ManagementServerTests.FreePort();
      string received = Path.Combine(data, "appliances", "1001", "received"), submission = null;
      StandInServer server = new StandInServer(port, data);
      server.Start();
      try
      {
        // The predicate assigns submission as a side effect: after RunAgent returns, it holds the
        // first received *-TaskSubmit1.xml that mentions task 5001, or null if the 60 s limit ran
        // out first.
        actions = RunAgent(root, port, "agent", () => (submission = Directory.Exists(received)
          ? Directory.GetFiles(received, "*-TaskSubmit1.xml").FirstOrDefault(f => File.ReadAllText(f).Contains("<TaskID>5001</TaskID>")) : null) != null);
      }
      finally
      {
        // The server is stopped even if RunAgent throws, so its port and log are released before
        // the assertions.
        server.Stop();
      }

      string calls = File.ReadAllText(Path.Combine(data, "calls.log"));
      Assert.True(submission != null, "no TaskSubmit1 of task 5001; calls:\n" + calls);
      Assert.Contains("ServerMMS SessionHello", calls);
      Assert.Contains("ServerMMS RemediationActionList", calls);
      Assert.Equal("Restart spooler", ((DTORequest)actions["7001"]).getTaskParameter()[DTORequestBuilder.KEY_ACTION_NAME]);
      // Searches only the log text after the last TaskSubmit1, so the test passes only if
      // SessionQuit was sent after the submission, that is, on OnStop.
      Assert.Contains("ServerMMS SessionQuit", calls.Substring(calls.LastIndexOf("ServerMMS TaskSubmit1", StringComparison.Ordinal)));
    }

    /// <summary>
    /// Lays out the agent of the deploy type under root, runs the agent service in its own domain
    /// until done or 60 s, and stops it.
    /// Returns the agent's action task table as it was before the stop.
    /// </summary>
    internal static Hashtable RunAgent(string root, int port, string deployType, Func<bool> done)
    {
      LayOutAgent(root, port, deployType);
      // The trailing separator on ApplicationBase matters for the agent's settings, which resolve
      // ..\config and ..\modules from this base; InAgentDomain deliberately omits it.
      AppDomain domain = AppDomain.CreateDomain("agent", null, new AppDomainSetup { ApplicationBase = Path.Combine(root, "bin") + Path.DirectorySeparatorChar });
      try
      {
        var agent = (AgentInItsDomain)domain.CreateInstanceAndUnwrap(typeof(AgentInItsDomain).Assembly.FullName, typeof(AgentInItsDomain).FullName);
        // The string[] is wrapped because array covariance would otherwise let params take the
        // empty string[] as the argument array itself, invoking OnStart with zero arguments.
        agent.Call("OnStart", new object[] { new string[0] });
        try
        {
          var clock = Stopwatch.StartNew();
          // Polls every 500 ms for at most 60 s, so done is checked about 120 times. A timeout is
          // not an error here; the caller's assertions detect it.
          while (!done() && clock.Elapsed < TimeSpan.FromSeconds(60))
          {
            Thread.Sleep(500);
          }
          // The table is read while the agent still runs; the inner finally then calls OnStop even
          // if polling or this read throws.
          return agent.ActionTaskTable();
        }
        finally
        {
          agent.Call("OnStop");
        }
      }
      finally
      {
        // Unloading drops the agent's assemblies and statics, so the next domain on the same tree
        // starts from its files alone.
        AppDomain.Unload(domain);
      }
    }

    /// <summary>
    /// The agent of the deploy type under root: bin, modules, persistence, and config pointing at the
    /// stand-in on port, also as its SIS.
    /// </summary>
    private static void LayOutAgent(string root, int port, string deployType)
    {
      string here = AppDomain.CurrentDomain.BaseDirectory;
      // bin receives the test output folder's top-level files only; the agent's executable and
      // libraries come from there.
      CopyFiles(here, Path.Combine(root, "bin"), SearchOption.TopDirectoryOnly);
      // Modules come from the modules folder next to the test output folder.
      CopyFiles(Path.Combine(here, "..", "modules"), Path.Combine(root, "modules"), SearchOption.TopDirectoryOnly);
      Directory.CreateDirectory(Path.Combine(root, "persistence"));
      string config = Directory.CreateDirectory(Path.Combine(root, "config")).FullName;
      // The server and the SIS URL both point at loopback on the given port, so one StandInServer
      // answers both.
      File.WriteAllText(Path.Combine(config, "ServerConfig.xml"), "<ServerConfig><ServerIP>127.0.0.1</ServerIP><Port>" + port + "</Port><Protocol>http</Protocol></ServerConfig>");
      File.WriteAllText(Path.Combine(config, "ApplianceConfig.xml"), "<ApplianceConfig><ApplianceID>1001</ApplianceID><DeployType>" + deployType + "</DeployType><IsManaged>true</IsManaged>"
        + "<SISServerURL>http://127.0.0.1:" + port + "</SISServerURL></ApplianceConfig>");
      // The relative log file lands in root\log\agent.log, which the endpoint test searches for
      // its registration message.
      File.WriteAllText(Path.Combine(config, "log4net.config"), "<log4net><appender name=\"f\" type=\"log4net.Appender.FileAppender\"><file value=\"../log/agent.log\" />"
        + "<layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%date %-5level %logger - %message%newline\" /></layout></appender><root><level value=\"DEBUG\" /><appender-ref ref=\"f\" /></root></log4net>");
    }

    /// <summary>
    /// The agent under _dir\agent (bin, modules, config for the stand-in on the port) and the
    /// stand-in's sample data under _dir\server; returns the agent folder.
    /// </summary>
    private string LayOutAgent(int port)
    {
      string root = Path.Combine(_dir, "agent");
      // StandInServer's data goes to _dir\server, where the tests later look for calls.log.
      CopyFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleData"), Path.Combine(_dir, "server"), SearchOption.AllDirectories);
      LayOutAgent(root, port, "agent");
      return root;
    }

    internal static void CopyFiles(string source, string target, SearchOption depth)
    {
      // The full path without a trailing separator lets Substring(source.Length + 1) skip exactly
      // one separator. For example, source C:\t\bin\ and file C:\t\bin\a\b.dll give the relative
      // path a\b.dll.
      source = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
      foreach (string file in Directory.GetFiles(source, "*", depth))
      {
        string copy = Path.Combine(target, file.Substring(source.Length + 1));
        // Creates the subfolders that AllDirectories copies need; existing targets are
        // overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(copy));
        File.Copy(file, copy, true);
      }
    }

    /// <summary>
    /// The agent runs as a service (mono-service, as the README starts it) that the maintenance
    /// service stops, swaps a module file of and starts again; its stop takes over 30 seconds.
    /// </summary>
    [Fact]
    public void MaintenanceServiceSwapsTheModuleFilesOfASharedRequestAndBringsTheAgentBack()
    {
      int port = ManagementServerTests.FreePort();
      string root = LayOutAgent(port), calls = Path.Combine(_dir, "server", "calls.log");
      // Fields are separated by |; field 2 is the status and field 6 is the process id, read back
      // in the finally block. The command runs agent.exe under mono-service with a lock file in
      // root and bin as its folder.
      File.WriteAllText(Path.Combine(_dir, "services.txt"), "Windows Agent Service||Stopped|Automatic|Win32OwnProcess||0|mono-service --no-daemon -l:"
        + Path.Combine(root, "agent.lock") + " -d:" + Path.Combine(root, "bin") + " " + Path.Combine(root, "bin", "agent.exe") + "\n");
      string staging = Directory.CreateDirectory(Path.Combine(_dir, "upgrade")).FullName;
      string modules = Path.Combine(root, "modules");
      // The contents "new" and "old" let the last assertions tell whether the module file was
      // swapped.
      File.WriteAllText(Path.Combine(staging, "X.dll"), "new");
      File.WriteAllText(Path.Combine(modules, "X.dll"), "old");
      var request = new Hashtable
      {
        { Keys.UPGRADE_SOURCEDIRECTORY, staging }, { Keys.UPGRADE_DESTDIRECTORY, modules },
        { Keys.UPGRADE_FILELIST, new[] { "X.dll" } }, { Keys.UPGRADE_RESTARTSERVICELIST, new[] { "Windows Agent Service" } }
      };
      string xml = Path.Combine(_dir, "request.xml");
      using (var stream = File.Create(xml))
      {
        // The request round-trips through a SOAP file, and UpdateInfo is given both the
        // deserialized table and the file's path.
        new SoapFormatter().Serialize(stream, request);
      }

      UpdateInfo info;
      using (var stream = File.OpenRead(xml))
      {
        info = new UpdateInfo((Hashtable)new SoapFormatter().Deserialize(stream), xml);
      }
      // With source, destination, file list and restart list all present, the request validates.
      Assert.True(info.Validate());
      Assert.Equal(new[] { "Windows Agent Service" }, info.RestartServiceArray);
      StandInServer server = new StandInServer(port, Path.Combine(_dir, "server"));
      server.Start();
      try
      {
        // Waits until calls.log holds at least count SessionHello calls or 60 s pass; a timeout
        // returns silently and is caught by the final ordering assertion.
        void WaitForHellos(int count)
        {
          for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(60); Thread.Sleep(500))
            if (File.Exists(calls) && Regex.Matches(File.ReadAllText(calls), "SessionHello").Count >= count) return;
        }
        // Order: start and wait for the first hello, stop (which should send SessionQuit), swap
        // the module files, then start again and wait for the second hello.
        Worker.StartService(info.RestartServiceArray);
        WaitForHellos(1);
        Worker.StopService(info.RestartServiceArray);
        Worker.UpdateModuleDlls(info);
        Worker.StartService(info.RestartServiceArray);
        WaitForHellos(2);
      }
      finally
      {
        // If the test left the service running, its process is killed by the id from field 6 of
        // services.txt, so no agent outlives the test folder.
        if (new System.ServiceProcess.ServiceController("Windows Agent Service").Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
          Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(_dir, "services.txt")).Split('|')[6])).Kill();
        server.Stop();
      }

      // Hello, quit and hello in this order show that the agent stopped and came back.
      Assert.Matches("(?s)SessionHello.*SessionQuit.*SessionHello", File.ReadAllText(calls));
      Assert.Equal("new", File.ReadAllText(Path.Combine(modules, "X.dll")));
      // UpdateModuleDlls must have moved the staged file rather than copying it.
      Assert.False(File.Exists(Path.Combine(staging, "X.dll")));
      // The same request without file and restart lists fails Validate.
      Assert.False(new UpdateInfo(new Hashtable { { Keys.UPGRADE_SOURCEDIRECTORY, staging }, { Keys.UPGRADE_DESTDIRECTORY, modules } }, xml).Validate());
    }

    /// <summary>
    /// An automation task's record, written while the agent runs, is read at its next start: each
    /// run is an application domain whose base folder has no trailing separator, as under mono-service.
    /// </summary>
    [Fact]
    public void AutomationTaskRecordWrittenBeforeAStopIsReadAtTheNextStart()
    {
      string root = LayOutAgent(ManagementServerTests.FreePort());
      // The first domain writes the record into the persistence folder and is then unloaded.
      InAgentDomain(root, () => ManagementTaskMaintenanceConfig.Instance.AddAutomationManagerTaskRecord(new ManagementTaskMaintenanceConfig.AutomationManagerTaskStatusInfo
      {
        RemoteExecutionID = 7001, AutomationManagerTaskID = "policy", AutomationManagerTaskInstanceID = "run-1", ResultsOutputLimitSize = "2000",
        ResultsOutputFileUncompressedLimitSize = "0", ProvidedCredsFailed = "False", UserName = "", DeviceURI = "127.0.0.1"
      }, AgentLog.GetLogger(AgentLog.LoggerType.AGENT)));

      // A second, fresh domain has none of the first domain's statics, so ID 7001 can only come
      // back from the saved file; the array returns through SetData("result").
      Assert.Equal(new[] { 7001 }, InAgentDomain(root, () => AppDomain.CurrentDomain.SetData("result", ManagementTaskMaintenanceConfig.Instance
        .GetAutomationManagerTaskRecords(AgentLog.GetLogger(AgentLog.LoggerType.AGENT)).Cast<ManagementTaskMaintenanceConfig.ProcessStatusInfo>().Select(r => r.RemoteExecutionID).ToArray())));
      Assert.Contains("<RemoteExecutionID>7001</RemoteExecutionID>", File.ReadAllText(Path.Combine(root, "persistence", "AutomationManagerTasksMaintConfig.xml")));
    }

    /// <summary>
    /// Runs the call in a domain on the agent's bin folder and returns what it set as "result".
    /// </summary>
    private static object InAgentDomain(string root, CrossAppDomainDelegate call)
    {
      // No trailing separator on ApplicationBase here, unlike RunAgent.
      AppDomain domain = AppDomain.CreateDomain("agent", null, new AppDomainSetup { ApplicationBase = Path.Combine(root, "bin") });
      try
      {
        // The delegate runs inside the new domain; the lambdas passed here capture no locals. The
        // result comes back only through the "result" slot, so this returns null if the call set
        // nothing.
        domain.DoCallBack(call);
        return domain.GetData("result");
      }
      finally
      {
        AppDomain.Unload(domain);
      }
    }

    /// <summary>
    /// An endpoint agent with the AMT account set registers with the engine's watchdog (the
    /// stand-in, heartbeat time 21 s: the agent beats every second), beats with rising sequence
    /// numbers and keeps its config block in the engine's data storage.
    /// </summary>
    [Fact]
    public void EndpointAgentRegistersWithTheEngineWatchdogBeatsAndKeepsItsConfigInTheEngineStorage()
    {
      string root = Path.Combine(_dir, "agent"), store = Path.Combine(_dir, "amt-storage.xml"), description;
      // Precondition: AMTConstants.IsAMTEnabled must report false for loopback; its description
      // becomes the failure message.
      Assert.False(AMTConstants.IsAMTEnabled("127.0.0.1", out description), description);
      int port = ManagementServerTests.FreePort();
      LayOutAgent(root, port, "EndpointAgent");
      // The AMT account is saved into the agent's config from a separate domain before the run, so
      // the agent starts with it set.
      InAgentDomain(root, () => { CredentialsConfig.Instance.AMTUserName = "admin"; CredentialsConfig.Instance.AMTPassword = "secret"; CredentialsConfig.Instance.Save(); });
      List<string> engine = new List<string>();
      // Set before Process.Start, so the watchdog process inherits the store path; the arguments
      // are the account and the heartbeat time.
      Environment.SetEnvironmentVariable("AMT_STANDIN_STORE", store);
      using (Process watchdog = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AmtWatchdogStandIn.exe") + " admin secret 21")
        { UseShellExecute = false, RedirectStandardOutput = true }))
      {
        // The handler runs on another thread, hence the lock; Data is null at end of stream and is
        // stored as an empty line.
        watchdog.OutputDataReceived += (sender, line) => { lock (engine) engine.Add(line.Data ?? string.Empty); };
        watchdog.BeginOutputReadLine();
        try
        {
          // The run ends once the watchdog has printed three heartbeat lines.
          RunAgent(root, port, "EndpointAgent", () => { lock (engine) return engine.Count(l => l.Contains("AgentWatchdogHeartbeat")) >= 3; });
        }
        finally
        {
          // Cleared before the kill so later tests in this process do not inherit the store path.
          Environment.SetEnvironmentVariable("AMT_STANDIN_STORE", null);
          watchdog.Kill();
          watchdog.WaitForExit();
        }
      }

      Assert.Contains("AMT Agent Watchdog successfully registered.", File.ReadAllText(Path.Combine(root, "log", "agent.log")));
      // The registration's session sequence number is the base. For example, a registration with
      // 40 requires heartbeats 40, 41 and 42.
      long first = long.Parse(engine.Select(l => Regex.Match(l, @"AgentWatchdogRegister .* session sequence number (\d+)")).First(m => m.Success).Groups[1].Value);
      var beats = engine.Select(l => Regex.Match(l, @"AgentWatchdogHeartbeat .*: sequence number (\d+), ([\d.]+) s after")).Where(m => m.Success).Take(3).ToList();
      Assert.Equal(new[] { first, first + 1, first + 2 }, beats.Select(m => long.Parse(m.Groups[1].Value)));
      // The first beat is skipped because its gap is measured from registration; every later gap
      // must lie between 0.5 s and the 21 s heartbeat time. Invariant culture parses the dot
      // decimal.
      Assert.All(beats.Skip(1), m => Assert.InRange(double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), 0.5, 21));
      // The store must hold exactly one Data element, whose Base64 ASCII text carries the agent's
      // config block with ApplianceID=1001.
      Assert.Contains("ApplianceID=1001", Encoding.ASCII.GetString(Convert.FromBase64String(XDocument.Load(store).Descendants("Data").Single().Value)));
    }

    [Fact]
    public void MaintenanceServiceRestartsAStoppedAgentService()
    {
      // A stopped service with a display name whose command is sleep 30, so a start gives a
      // short-lived process.
      File.WriteAllText(Path.Combine(_dir, "services.txt"), "Windows Agent Service|Windows Agent Service|Stopped|Automatic|Win32OwnProcess||0|sleep 30\n");
      var controller = new UpdateController();
      controller.start();
      try
      {
        // The private timer callback is invoked directly with null arguments rather than waiting
        // for the monitor timer.
        typeof(UpdateController).GetMethod("MonitorTimerCallback", BindingFlags.NonPublic | BindingFlags.Instance)
          .Invoke(controller, new object[] { null, null });
        var service = new System.ServiceProcess.ServiceController("Windows Agent Service");
        Assert.Equal(System.ServiceProcess.ServiceControllerStatus.Running, service.Status);
        // Stopped here so the sleep process does not outlive the test.
        service.Stop();
      }
      finally
      {
        controller.stop();
      }
    }

    /// <summary>
    /// A change in the Shared folder makes the maintenance service read the update requests there;
    /// the other files, such as the sources of an update, stay.
    /// </summary>
    [Fact]
    public void MaintenanceUpdateLeavesTheSharedFolderFilesThatAreNoRequests()
    {
      string root = LayOutAgent(ManagementServerTests.FreePort());
      string shared = Directory.CreateDirectory(Path.Combine(root, "bin", "Shared")).FullName;
      File.WriteAllText(Path.Combine(shared, "X.dll"), "new");

      // Runs in the agent's domain so that update works on the laid-out tree, where bin\Shared
      // holds X.dll.
      InAgentDomain(root, () => new Worker(null).update());

      Assert.Equal("new", File.ReadAllText(Path.Combine(shared, "X.dll")));
    }

    /// <summary>
    /// The server's check config with a Backup Manager entry that reads enabled and frozen freezes
    /// the backup service.
    /// </summary>
    [Fact]
    public void CheckConfigOfAnEnabledAndFrozenBackupManagerFreezesTheBackupService()
    {
      string root = LayOutAgent(ManagementServerTests.FreePort());
      Assert.Equal("true", InAgentDomain(root, () =>
      {
        // Frozen starts false, so receiving "true" shows that the check config changed it.
        IntegratedBackupConfig.Instance.Enabled = TriState.TrueState;
        IntegratedBackupConfig.Instance.Frozen = TriState.FalseState;
        // The callback records the value given to the BackupManagerFrozen item in the domain's
        // "result" slot.
        AgentConfigManager.RegisterConfigItem("BackupManagerFrozen", (key, value) => AppDomain.CurrentDomain.SetData("result", value));
        Type adapter = typeof(AgentController).Assembly.GetType("dradaria.agent.controller.CheckConfigAdapter");
        // CheckConfigAdapter is non-public, so it is reached by reflection through its static
        // Instance property; the entry lists enabled and frozen.
        adapter.GetMethod("CheckIfServicesShouldBeEnabledOrDisabled", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(adapter.GetProperty("Instance").GetValue(null),
          new object[] { new[] { new T_CheckConfig { configtype = "BackupManager", properties = new[] { "enabled", "frozen" } } } });
      }));
    }

    [Fact]
    public void ScanTaskRequestTakesModuleIntervalThresholdsAndSelfHealingFromTheServer()
    {
      // Maps ServiceID 111 to the module file and class, which BuildRequest uses to resolve the
      // task's ServiceID.
      ServiceToDllMap.Instance.UpdateModuleMap(new[]
      {
        new T_MMS_Module { ServiceID = 111, Filename = "LocalResourceModule.dll", Classname = "X.LocalResource", DownloadPath = "/m/LocalResourceModule.dll" }
      });
      var thresholds = new[] { new T_ThresholdConfiguration { ScanDetail = "CPU", Thresholds = new T_ThresholdBasicConfiguration[0] } };
      var task = new T_TaskConfig2
      {
        TaskID = 5001, ServiceID = 111, TargetURI = "127.0.0.1", Thresholds = thresholds,
        Parameter = new[] { Value(Keys.SCAN_INTERVAL, "300"), Value("SHType", "RestartService"), Value("SHServiceName", "spooler"), Value("MaxPostRetries", "2") }
      };

      DTORequest request = DTORequestBuilder.BuildRequest(task);

      Assert.Equal(5001, request.TaskID);
      Assert.Equal("LocalResourceModule.dll", request.DLLName);
      Assert.Equal("X.LocalResource", request.ImplementationClassName);
      Assert.Equal(300, request.ActualScanInterval);
      Assert.Same(thresholds, request.getTaskParameter()[DTORequestBuilder.KEY_THRESHOLDS]);
      // The SHType value "RestartService" comes back lower-cased.
      Assert.Equal("restartservice", request.SHType);
      Assert.Equal(2, request.MaxPostRetries);
      // The lookup by file name ignores case.
      Assert.Equal("/m/LocalResourceModule.dll", ServiceToDllMap.Instance.getDownloadPath("localresourcemodule.dll"));
      // Assert.Throws requires exactly System.Exception, so an unmapped ServiceID like 999 must
      // not raise a subclass.
      Assert.Throws<Exception>(() => ServiceToDllMap.Instance.getDownloadPath(999));
    }

    [Fact]
    public void RecurringTaskIsDueOncePerIntervalAndRunOnceTaskEndsAfterItsRun()
    {
      // A recurring task with an interval of 3600 s.
      var recurring = new DTORequest(new Hashtable { { Keys.TASK_ID, "1" }, { Keys.SCAN_INTERVAL, "3600" } });
      Assert.True(recurring.scanNow());
      // Within the interval after a due check, the task is not due again; clearing the scan status
      // does not change that.
      Assert.False(recurring.scanNow());
      recurring.setScanStatus(false);
      Assert.False(recurring.scanNow());
      // An interval of 0 makes the task due at once.
      recurring.setScanInterval(0);
      Assert.True(recurring.scanNow());

      // The module upgrade task runs once: after its run, clearing the scan status flags it for
      // deletion and it is never due again.
      DTORequest once = DTORequestBuilder.BuildUpgradeTaskRequest(new[] { "X.dll" });
      Assert.Equal(Keys.MODULEUPGRADE_TASKID, once.TaskID);
      Assert.True(once.scanNow());
      once.setScanStatus(false);
      Assert.True(once.isFlaggedForDeletion());
      Assert.False(once.scanNow());
    }

    [Fact]
    public void StatePriorityRatesTheWorstStateAndKnowsFailure()
    {
      // Priorities are given out of state order; the worst state is the one with the highest
      // priority.
      StatePriority.Instance.UpdateStatepriority(new[]
      {
        new T_TasksStateStatusPriority { TaskState = 1, StateDesc = "Normal", Priority = 1 },
        new T_TasksStateStatusPriority { TaskState = 3, StateDesc = "Failed", Priority = 9 },
        new T_TasksStateStatusPriority { TaskState = 2, StateDesc = "Warning", Priority = 5 }
      });

      // State 3 has priority 9, so it wins over 5 and 1.
      Assert.Equal(3, StatePriority.Instance.GetWorstState(new[] { 1, 3, 2 }));
      // State 7 has no priority entry and is ignored, leaving 2 as the worst.
      Assert.Equal(2, StatePriority.Instance.GetWorstState(new[] { 1, 2, 7 }));
      // An empty list gives null rather than a default state.
      Assert.Null(StatePriority.Instance.GetWorstState(new int[0]));
      Assert.True(StatePriority.Instance.IsFailed(3));
      Assert.False(StatePriority.Instance.IsFailed(2));
    }

    /// <summary>
    /// Builds one task parameter as a key and value pair.
    /// </summary>
    private static T_ConfigValue Value(string key, string value)
    {
      return new T_ConfigValue { pKey = key, pValue = value };
    }
  }
}

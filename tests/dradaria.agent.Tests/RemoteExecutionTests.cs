/*
 * xUnit tests for the remote-execution task modules, with a fresh temporary folder per test.
 * ServerTask packs key/value parameters into a run-once server task and turns it into a request
 * through DTORequestBuilder. Run executes that request on a module and returns its single result.
 * Other tests drive ScriptingProcessManager directly, or serve a client download over HTTP, or
 * relay UDP through a TCP echo target. Because xUnit builds a new instance for every test, the
 * constructor and Dispose bracket each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.Configuration;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.util;
using dradaria.agent.framework.xmpp;
using dradaria.agent.IntegratedBackupMaintenance;
using dradaria.agent.module.RemoteExecutionModule;
using dradaria.agent.module.RemoteExecutionModule.Automation;
using dradaria.agent.module.RemoteExecutionModule.D2DManagementTask;
using dradaria.agent.module.RemoteExecutionModule.LocalRC;
using dradaria.agent.module.RemoteExecutionModule.NTRCloud;
using dradaria.agent.module.RemoteExecutionModule.ScriptableAMTPowerControl;
using ManagementServer;
using Microsoft.Win32;
using ncCoreBackupClientLib;
using Xunit;

namespace dradaria.agent.Tests
{
  /// <summary>
  /// Remote execution tasks (020), each handed a server task as the agent's RemoteTaskHandler
  /// builds it (DTORequestBuilder) and run through Execute, against the management server, engine,
  /// cmd and remote control client stand-ins.
  /// </summary>
  public class RemoteExecutionTests : IDisposable
  {
    /// <summary>
    /// Unique per test instance. The "N" format gives 32 hex digits with no dashes, so concurrent
    /// instances never share a folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "remote-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before the constructor overwrites it. If the variable was unset this is null, and
    /// restoring null in Dispose removes the variable again.
    /// </summary>
    private readonly string _previousEngine = Environment.GetEnvironmentVariable("D2D_ENGINE_STANDIN_DIR");

    public RemoteExecutionTests()
    {
      // Created before the logger is pointed at it. The engine subfolder set on the next line is
      // not created here; the backup test reads job files from it.
      Directory.CreateDirectory(_root);
      Environment.SetEnvironmentVariable("D2D_ENGINE_STANDIN_DIR", Path.Combine(_root, "engine"));
      // The policy engine's log is process-wide; a class run before may have left it in a folder it deleted.
      TorreDex.Logger.Init(_root);
    }

    /// <summary>
    /// Restores the environment before deleting, and deletes recursively. This removes scripts,
    /// output files, policies and engine job files that the tests left under the root.
    /// </summary>
    public void Dispose()
    {
      Environment.SetEnvironmentVariable("D2D_ENGINE_STANDIN_DIR", _previousEngine);
      Directory.Delete(_root, true);
    }

    /// <summary>
    /// keyValues alternate key, value, key, value. For example ("Timeout", "180") adds one pair
    /// after the class-name pair, which always comes first. An odd count makes keyValues[i + 1]
    /// throw.
    /// </summary>
    private static DTORequest ServerTask(int id, string type, string className, params string[] keyValues)
    {
      var parameters = new List<T_KeyValuePair> { new T_KeyValuePair { Key = Keys.CLASS_NAME, Value = className } };
      for (int i = 0; i < keyValues.Length; i += 2)
        parameters.Add(new T_KeyValuePair { Key = keyValues[i], Value = keyValues[i + 1] });
      var task = new T_RemoteExecutionTask2
      {
        RemoteExecutionTaskID = id, TaskType = type, Status = "active",
        Schedule = new T_RemoteExecutionSchedule { ScheduleType = Keys.SCHEDULER_RUN_ONCE },
        Parameters = parameters.ToArray(),
      };
      return DTORequestBuilder.BuildRemoteTaskRequest(task);
    }

    /// <summary>
    /// Checks that the request routes to RemoteExecutionModule.dll and names this module's full
    /// type. It then expects exactly one result, carrying the request's task id.
    /// </summary>
    private static T_RemoteExecutionTaskResult Run(NBaseModule module, DTORequest request)
    {
      Assert.Equal("RemoteExecutionModule.dll", request.DLLName);
      Assert.Equal(module.GetType().FullName, request.ImplementationClassName);
      T_RemoteExecutionTaskResult[] results = module.Execute(request).getRemoteExeJobResult();
      Assert.Single(results);
      Assert.Equal(request.TaskID, results[0].RemoteExecutionTaskID);
      return results[0];
    }

    [Fact]
    public void AutomationTaskWithFailingCredentialsRunsThePolicyAsSystemAndReportsItsOutput()
    {
      // Registry values read by the automation task are written before it runs. The PowerShell
      // install flag is a string "1" here, while the .NET 4 Full flag below is a DWord 1.
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Powershell\1")) key.SetValue("Install", "1");
      // 003 reads "PowerShellVersion", 014 "PowershellVersion": one value on Windows, two in Mono's registry.
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine"))
        foreach (string name in new[] { "PowerShellVersion", "PowershellVersion" }) key.SetValue(name, "2.0");
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full")) key.SetValue("Install", 1, RegistryValueKind.DWord);
      string policyId = Guid.NewGuid().ToString();
      // A new policy id each run keeps policy files from different runs apart. The server is
      // stopped in the finally block even when an assertion fails.
      var server = PolicyTests.ServePolicy(_root, policyId, PolicyTests.SamplePolicy(policyId, "1.1.22.0", true));
      try
      {
        string outFile = Path.Combine(_root, "written.txt");
        // This XML travels Base64-encoded as AutomationManagerTaskParameters. OutFile points
        // inside _root, so Dispose removes the written file.
        string parameters = "<Parameters><Parameter ParameterName=\"OutFile\" Value=\"" + outFile + "\" /><Parameter ParameterName=\"Greeting\" Value=\"hello\" /></Parameters>";

        // The credentials name a domain user with a wrong password. The assertions require the
        // task to complete anyway and to include message AG_ERR_REMO_047 beside the script output.
        T_RemoteExecutionTaskResult result = Run(new AutomationManagerTask(), ServerTask(7001, "AutomationManager", typeof(AutomationManagerTask).FullName,
          "RepositoryItemUUID", policyId, "Timeout", "180", "ResultsOutputLimitSize", "2000",
          "AutomationManagerTaskParameters", Convert.ToBase64String(Encoding.UTF8.GetBytes(parameters)),
          Keys.taskUserName, @"NOWHERE\nobody", Keys.taskPassword, "wrong"));

        Assert.Equal(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED, result.Status);
        var activity = Assert.IsType<T_ActivityResult3>(Assert.Single(result.DeviceResults));
        Assert.Equal(RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS, activity.Status);
        Assert.Equal(0, activity.return_code);
        Assert.Contains(NLocalMsg.Get_Exception_String("AG_ERR_REMO_047"), activity.Message);
        // The expected text is not the passed value "hello" alone. Matching it in both the message
        // and the file ties the output to the policy's own run.
        Assert.Contains("Greeting: hello, world", activity.Message);
        // Trim drops the trailing line break the script writes after its text.
        Assert.Equal("Greeting: hello, world", File.ReadAllText(outFile).Trim());
      }
      finally
      {
        server.Stop();
      }
    }

    [Fact]
    public void AutomationTaskWithoutTimeoutFailsWithTheParameterError()
    {
      // Task 7001 as the server stand-in's sample holds it: no Timeout.
      T_RemoteExecutionTaskResult result = Run(new AutomationManagerTask(), ServerTask(7001, "AutomationManager", typeof(AutomationManagerTask).FullName,
        "RepositoryItemUUID", "6f1d2c3a-0000-4000-8000-000000000001"));

      // Without Timeout, both the task status and its single device result are failed.
      Assert.Equal(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_FAILED, result.Status);
      // Compared exactly: the formatted message followed by ": 0".
      Assert.Equal(NLocalMsg.Get_Exception_String("AG_CPP_REMO_030", 2) + ": 0", result.StatusMessage);
      Assert.Equal(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, Assert.Single(result.DeviceResults).Status);
    }

    [Fact]
    public void ScriptRunsPerDeviceThroughCmdAndAScriptOverTimeIsStopped()
    {
      // Puts the test output directory first on PATH, so the later scripts' sleep command resolves
      // from there.
      Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
      string script = Path.Combine(_root, "power.bat");
      File.WriteAllText(script, "@echo off\r\necho power %1 %2\r\nexit /b %2\r\n");
      // The fourth argument is 30 here and 1 below, where a script sleeping 20 seconds ends
      // Terminated in under 10 seconds.
      var manager = new ScriptingProcessManager(2, script, "7", 30, 60);
      Assert.True(manager.Add("10.0.0.1"));
      // An address containing "&" is refused by Add, so the appended command never reaches cmd.
      Assert.False(manager.Add("10.0.0.2 & del x"));
      Assert.True(manager.RunAllProcesses());
      ScriptingProcessStatusInfo status = manager.GetProcessStatus("10.0.0.1");
      Assert.Equal(ScriptingProcessStatus.Completed, status.ScriptingProcessStatus);
      Assert.Equal(7, status.ExitCode);
      Assert.True(manager.Clear());

      File.WriteAllText(script, "@echo off\r\nsleep 20\r\n");
      manager = new ScriptingProcessManager(1, script, null, 1, 60);
      manager.Add("10.0.0.3");
      var watch = Stopwatch.StartNew();
      manager.RunAllProcesses();
      Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
      Assert.Equal(ScriptingProcessStatus.Terminated, manager.GetProcessStatus("10.0.0.3").ScriptingProcessStatus);
    }

    [Fact]
    public void RemoteControlTaskDownloadsAndLaunchesTheClientWithItsSession()
    {
      // The bytes of the assembly that holds RemoteControlClient are served as the downloaded
      // client.
      byte[] client = File.ReadAllBytes(typeof(RemoteControlClientStandIn.RemoteControlClient).Assembly.Location);
      string ntrDir = Path.Combine(Utility.ApplianceBaseDirectory, "Temp", "NTR");
      Directory.CreateDirectory(ntrDir);
      // Emptying the NTR folder keeps a sessions.log from an earlier run from satisfying the wait
      // below.
      foreach (string file in Directory.GetFiles(ntrDir, "*", SearchOption.AllDirectories)) File.Delete(file);
      string prefix = "http://127.0.0.1:" + ManagementServerTests.FreePort() + "/";
      var listener = new HttpListener();
      listener.Prefixes.Add(prefix);
      listener.Start();
      string asked = null;
      // Only one BeginGetContext is issued, so the listener answers just the first request. That
      // request's path and query are recorded for the assertion after Run.
      listener.BeginGetContext(ar =>
      {
        HttpListenerContext context = listener.EndGetContext(ar);
        asked = context.Request.Url.PathAndQuery;
        context.Response.OutputStream.Write(client, 0, client.Length);
        context.Response.Close();
      }, null);
      try
      {
        T_RemoteExecutionTaskResult result = Run(new LocalRCConnectionTask(), ServerTask(7002, "remotecontrol", typeof(LocalRCConnectionTask).FullName,
          "SessionCode", "S4711", "NTRUrl", prefix + "client/", "AskUserPermission", "False"));

        // The task appends the session code and a language path to NTRUrl to build the request
        // path it fetched.
        Assert.Equal("/client/?code=S4711&lang=en/ntrcloud_https_en.exe", asked);
        Assert.Equal(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED, result.Status);
        // The persisted session is looked up by the task id as a string, "7002".
        NTRProcessStatus session = NTRPersistence.Instance.GetRecord("7002", AgentLog.GetLogger(AgentLog.LoggerType.AGENT));
        Assert.Contains("S4711", result.StatusMessage);
        Assert.NotEqual(0, session.ProcessID);
        string log = Path.Combine(ntrDir, "sessions.log");
        // Polls every 200 ms for up to 30 seconds, because the launched client writes its log on
        // its own schedule.
        for (DateTime end = DateTime.Now.AddSeconds(30); !File.Exists(log) && DateTime.Now < end; Thread.Sleep(200)) { }
        // Tabs on both sides make the match hit the session-code field rather than any substring.
        Assert.Contains("\tS4711\t", File.ReadAllText(log));
      }
      finally
      {
        // Stopping in finally frees the port even when an assertion fails.
        listener.Stop();
      }
    }

    /// <summary>
    /// The agent's side of the tunnel: its push channel up, as the agent starts it once the server
    /// allows it, and a remote-control connection task run as its worker runs a module.
    /// </summary>
    public class TunnelAgent : MarshalByRefObject
    {
      /// <summary>
      /// Because the class derives from MarshalByRefObject, its instances can be called by proxy
      /// from another AppDomain. XMPP is allowed and the status set to Normal before HttpBindClient
      /// starts. Only the result status string is returned to the caller.
      /// </summary>
      public string RunConnectionTask(int targetPort)
      {
        ApplianceConfig.Instance.IsXMPPAllowed = true;
        StatusMachine.Instance.Status = AgentStatus.Normal;
        HttpBindClient.Instance.Start();
        // The class is found by name in LocalRCConnectionTask's assembly. If it is missing,
        // GetType returns null and CreateInstance throws.
        string className = typeof(LocalRCConnectionTask).Namespace + ".LocalWebPageRCConnectionTask";
        var task = (NBaseModule)Activator.CreateInstance(typeof(LocalRCConnectionTask).Assembly.GetType(className));
        return Run(task, ServerTask(7005, "remotecontrol", className, Keys.PORT, targetPort.ToString())).Status;
      }
    }

    [Fact]
    public void ConnectionTaskAndTheUIsPushMeetInATunnelRelayingToTheTarget()
    {
      // Port 0 takes a free loopback port. The accept callback handles a single client and echoes
      // one read of at most 64 bytes.
      var target = new TcpListener(IPAddress.Loopback, 0);
      target.Start();
      target.BeginAcceptTcpClient(ar =>
      {
        NetworkStream stream = target.EndAcceptTcpClient(ar).GetStream();
        var buffer = new byte[64];
        stream.Write(buffer, 0, stream.Read(buffer, 0, buffer.Length));
      }, null);
      // The 30-second receive timeout makes a missing datagram throw instead of hanging the test.
      var ui = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
      ui.Client.ReceiveTimeout = 30000;
      try
      {
        // The callback queues a push carrying task id 7005, the same id RunConnectionTask used,
        // plus this socket's endpoint. It then checks a round trip: UI, agent, TCP echo target,
        // agent, UI.
        ManagementServerTests.Run((TunnelAgent agent) => agent.RunConnectionTask(((IPEndPoint)target.LocalEndpoint).Port), "0", (status, data) =>
        {
          Assert.Equal(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED, status);
          new DataFolder(data).QueuePush(1001, "7", new[] { new KeyValuePair<string, string>("REMOTE-CONTROL-TASK-ID", "7005"),
            new KeyValuePair<string, string>("message", "UIMessageExchange open-tunnel"), new KeyValuePair<string, string>("udpendpoint", ui.Client.LocalEndPoint.ToString()) });
          IPEndPoint agentEndpoint = null;
          // The first datagram's content is ignored. It only reveals the agent's endpoint, which
          // the ping is then sent to.
          ui.Receive(ref agentEndpoint);
          ui.Send(Encoding.ASCII.GetBytes("ping"), 4, agentEndpoint);
          Assert.Equal("ping", Encoding.ASCII.GetString(ui.Receive(ref agentEndpoint)));
          // calls.log under the data folder shows that the pushed message reached the agent.
          Assert.Contains("message: UIMessageExchange open-tunnel", File.ReadAllText(Path.Combine(data, "calls.log")));
        });
      }
      finally
      {
        // Both sockets are closed in finally so their ports are released even after a failure.
        ui.Close();
        target.Stop();
      }
    }

    [Fact]
    public void BackupTaskSubmitsItsJobToTheEngineAndAnUnknownTypeFailsValidation()
    {
      string installer = Path.Combine(_root, "setup.exe");
      File.WriteAllText(installer, "installer");
      var engine = new BackupClient();
      engine.InstallProduct(installer, new Version(1, 2, 3, 4));
      var config = new IntegratedBackupD2DConfig();
      config.SetValue("MachineBackupSettings.Profile.Destination", Path.Combine(_root, "backups"));
      engine.ApplyConfiguration(config);
      // The product must be installed, configured with a destination and enabled before the task
      // runs.
      IntegratedBackupConfig.Instance.Enabled = TriState.TrueState;

      // Job files are numbered from 1 in _root/engine, through the variable set in the
      // constructor. The user name passed as a task parameter must appear in job-1.txt.
      T_RemoteExecutionTaskResult result = Run(new D2DBackupTask(), ServerTask(7003, "Backup", typeof(D2DBackupTask).FullName,
        "BackupType", "Incremental", "ResultsOutputLimitSize", "2000", Keys.taskUserName, @"LAB\backup"));
      Assert.Equal(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED, result.Status);
      T_ActivityResult activity = Assert.Single(result.DeviceResults);
      Assert.Contains("Percent Completed: 100", activity.Message);
      Assert.Contains("Backup job (Incremental) to " + Path.Combine(_root, "backups") + " completed.", activity.Message);
      string job = File.ReadAllText(Path.Combine(_root, "engine", "job-1.txt"));
      Assert.Contains("User=LAB\\backup", job);

      // No job-2.txt afterwards shows the unknown type was rejected before anything reached the
      // engine.
      result = Run(new D2DBackupTask(), ServerTask(7004, "Backup", typeof(D2DBackupTask).FullName, "BackupType", "Differential", "ResultsOutputLimitSize", "2000"));
      Assert.Equal(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_FAILED, result.Status);
      Assert.Contains("Unknown backup type: Differential", Assert.Single(result.DeviceResults).Message);
      Assert.False(File.Exists(Path.Combine(_root, "engine", "job-2.txt")));
    }

    [Fact]
    public void ScriptManagerClearedAndGivenANewDeviceWaitsForItsScript()
    {
      Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
      string script = Path.Combine(_root, "power.bat");
      File.WriteAllText(script, "@echo off\r\nsleep 2\r\nexit /b 3\r\n");
      // A 30-second limit leaves the 2-second script room to finish normally.
      var manager = new ScriptingProcessManager(1, script, null, 30, 60);
      manager.Add("10.0.0.1");
      manager.RunAllProcesses();
      Assert.True(manager.Clear());

      // After Clear, the manager accepts a new device. The second RunAllProcesses must wait for
      // the script to finish, since its exit code 3 is read right afterwards.
      manager.Add("10.0.0.2");
      Assert.True(manager.RunAllProcesses());
      ScriptingProcessStatusInfo status = manager.GetProcessStatus("10.0.0.2");
      Assert.Equal(ScriptingProcessStatus.Completed, status.ScriptingProcessStatus);
      Assert.Equal(3, status.ExitCode);
    }
  }
}

using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Soap;
using System.Threading;
using dradaria.agent.controller;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.UpdateClient;
using Xunit;
using Keys = dradaria.agent.framework.util.Keys;

namespace dradaria.agent.Tests
{
  [CollectionDefinition("AgentService", DisableParallelization = true)]
  public class AgentServiceCollection
  {
  }

  [Collection("AgentService")]
  public class AgentServiceTests : IDisposable
  {
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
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

    [Fact]
    public void MaintenanceServiceSwapsTheModuleFilesOfASharedRequest()
    {
      string staging = Directory.CreateDirectory(Path.Combine(_dir, "upgrade")).FullName;
      string modules = Directory.CreateDirectory(Path.Combine(_dir, "modules")).FullName;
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
        new SoapFormatter().Serialize(stream, request);
      }

      UpdateInfo info;
      using (var stream = File.OpenRead(xml))
      {
        info = new UpdateInfo((Hashtable)new SoapFormatter().Deserialize(stream), xml);
      }
      Assert.True(info.Validate());
      Assert.Equal(new[] { "Windows Agent Service" }, info.RestartServiceArray);
      Worker.UpdateModuleDlls(info);

      Assert.Equal("new", File.ReadAllText(Path.Combine(modules, "X.dll")));
      Assert.False(File.Exists(Path.Combine(staging, "X.dll")));
      Assert.False(new UpdateInfo(new Hashtable { { Keys.UPGRADE_SOURCEDIRECTORY, staging }, { Keys.UPGRADE_DESTDIRECTORY, modules } }, xml).Validate());
    }

    [Fact]
    public void MaintenanceServiceRestartsAStoppedAgentService()
    {
      File.WriteAllText(Path.Combine(_dir, "services.txt"), "Windows Agent Service|Windows Agent Service|Stopped|Automatic|Win32OwnProcess||0|sleep 30\n");
      var controller = new UpdateController();
      controller.start();
      try
      {
        typeof(UpdateController).GetMethod("MonitorTimerCallback", BindingFlags.NonPublic | BindingFlags.Instance)
          .Invoke(controller, new object[] { null, null });
        var service = new System.ServiceProcess.ServiceController("Windows Agent Service");
        Assert.Equal(System.ServiceProcess.ServiceControllerStatus.Running, service.Status);
        service.Stop();
      }
      finally
      {
        controller.stop();
      }
    }

    [Fact]
    public void ScanTaskRequestTakesModuleIntervalThresholdsAndSelfHealingFromTheServer()
    {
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
      Assert.Equal("restartservice", request.SHType);
      Assert.Equal(2, request.MaxPostRetries);
      Assert.Equal("/m/LocalResourceModule.dll", ServiceToDllMap.Instance.getDownloadPath("localresourcemodule.dll"));
      Assert.Throws<Exception>(() => ServiceToDllMap.Instance.getDownloadPath(999));
    }

    [Fact]
    public void RecurringTaskIsDueOncePerIntervalAndRunOnceTaskEndsAfterItsRun()
    {
      var recurring = new DTORequest(new Hashtable { { Keys.TASK_ID, "1" }, { Keys.SCAN_INTERVAL, "3600" } });
      Assert.True(recurring.scanNow());
      Assert.False(recurring.scanNow());
      recurring.setScanStatus(false);
      Assert.False(recurring.scanNow());
      recurring.setScanInterval(0);
      Assert.True(recurring.scanNow());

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
      StatePriority.Instance.UpdateStatepriority(new[]
      {
        new T_TasksStateStatusPriority { TaskState = 1, StateDesc = "Normal", Priority = 1 },
        new T_TasksStateStatusPriority { TaskState = 3, StateDesc = "Failed", Priority = 9 },
        new T_TasksStateStatusPriority { TaskState = 2, StateDesc = "Warning", Priority = 5 }
      });

      Assert.Equal(3, StatePriority.Instance.GetWorstState(new[] { 1, 3, 2 }));
      Assert.Equal(2, StatePriority.Instance.GetWorstState(new[] { 1, 2, 7 }));
      Assert.Null(StatePriority.Instance.GetWorstState(new int[0]));
      Assert.True(StatePriority.Instance.IsFailed(3));
      Assert.False(StatePriority.Instance.IsFailed(2));
    }

    private static T_ConfigValue Value(string key, string value)
    {
      return new T_ConfigValue { pKey = key, pValue = value };
    }
  }
}

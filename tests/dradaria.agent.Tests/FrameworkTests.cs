using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.Configuration;
using dradaria.agent.framework.util;
using QTaskScheduler;
using Quartz;
using Xunit;

namespace dradaria.agent.Tests
{
  [ConfigurationFile("FrameworkTestSettings.xml", @"..\config")]
  public class FrameworkTestSettings : ConfigurationFile
  {
    [ConfigurationItem] public string ServerName { get; set; } = "default";
    [ConfigurationItem] public int Port { get; set; }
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
      var saved = new FrameworkTestSettings { ServerName = "mms.local", Port = 8443, Password = "s3cret!" };
      saved.Save();
      var text = File.ReadAllText(saved.Path);
      Assert.Contains("<ServerName>mms.local</ServerName>", text);
      Assert.DoesNotContain("s3cret!", text);

      var loaded = new FrameworkTestSettings();
      loaded.Load();
      Assert.Equal("mms.local", loaded.ServerName);
      Assert.Equal(8443, loaded.Port);
      Assert.Equal("s3cret!", loaded.Password);
      File.Delete(saved.Path);
    }

    [Theory]
    [InlineData("8 2 -", 0, 6.0)]
    [InlineData("8 2 /", 0, 4.0)]
    [InlineData("3 4 + 2 *", 0, 14.0)]
    [InlineData("   ", -2, -1.0)]
    [InlineData("3  4 +", -4, -1.0)]
    public void RPNCalculationFollowsOperandOrderAndReportsBadInput(string rpn, int code, double value)
    {
      double result = 0;
      Assert.Equal(code, new RPNCalculation().Calculate(rpn, ref result));
      Assert.Equal(value, result, 6);
    }

    [Fact]
    public void RemoteTaskScheduledThroughQSchedulerUtilFiresItsJob()
    {
      var request = new DTORequest { TaskID = 4242 };
      request.Schedules = new[] { new DTO_Request_Schedule(Keys.SCHEDULER_RUN_ONCE, string.Empty, null) };
      JobExecutionContext fired = null;
      var done = new ManualResetEvent(false);
      var listener = new QJobListener();
      listener.NewTriggerReceived += context => { fired = context; done.Set(); };

      Assert.True(QSchedulerUtil.AddTask2QSchedule(request, "RemoteExecution"));
      QuartzExtended.Instance.StartSchedular(listener, TimeSpan.Zero);
      try
      {
        Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)));
        Assert.Equal("4242", fired.JobDetail.Name);
        Assert.Same(request, fired.JobDetail.JobDataMap[QSchedulerUtil.JobDataMap_DTORequest]);
      }
      finally
      {
        QuartzExtended.Instance.StopSchedular(false);
      }
    }
  }
}

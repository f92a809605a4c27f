using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.Reboot;
using Newtonsoft.Json;
using QTaskScheduler;
using RemoteControl;
using Xunit;

namespace dradaria.agent.Tests
{
  public class PatchManagerTests
  {
    private static T_Config Option(string key, string value)
    {
      return new T_Config { key1 = key, values = new[] { value } };
    }

    [Fact]
    public void ApplyProfileWritesPatchConfigAndSchedulesDetectionAndInstall()
    {
      var profile = new[] { new T_Config { complexValues = new[] {
        Option("patchenabled", "true"),
        Option("detectionfrequency", "0 0 3 * * ? *"),
        Option("enablescheduledpatchinstallation", "true"),
        Option("scheduledinstalltime", "0 30 4 * * ? *"),
        Option("installnowpopupadmin", "false"),
        Option("installnowpopupnonadmin", "false") } } };

      PatchManager.PatchManager.Instance.ApplyProfile(profile);

      string config = File.ReadAllText(Path.Combine(Utility.ApplianceBaseDirectory, "config", "PatchConfig.xml"));
      Assert.Contains("0 30 4 * * ? *", config);
      Assert.True(PatchManager.PatchManager.Instance.IsPatchManagementEnabled);
      Assert.NotNull(QuartzExtended.Instance.Scheduler.GetJobDetail(PatchManager.PatchManager.PatchDetection, "BranovikPatch"));
      Assert.NotNull(QuartzExtended.Instance.Scheduler.GetJobDetail(PatchManager.PatchManager.PatchInstall, "BranovikPatch"));
      DateTime next = PatchManager.PatchManager.Instance.NextInstallEvent.Value;
      Assert.Equal(4, next.Hour);
      Assert.Equal(30, next.Minute);
    }

    private class UserPopup : PopupRemoting.IPopupObserver
    {
      public int Shown;
      public bool Visible;
      public void ApplicationShutdown() { Visible = false; }
      public bool IsUpdatesPopupVisible() { return Visible; }
      public bool ShowUpdatesPopup(int numberOfUpdates, DateTime when, bool installing) { Shown = numberOfUpdates; Visible = false; return true; }
      public bool CloseUpdatesPopup() { Visible = false; return true; }
      public string GetUpdatesPopupResponse() { return "ApplyNow"; }
    }

    [Fact]
    public void PopupControllerShowsThroughPopupRemotingAndRaisesTheUsersChoice()
    {
      var popup = new UserPopup();
      PopupRemoting.PopupObserver.Instance().Attach(popup);
      var channel = new IpcChannel(PopupController.PopupController.PopupPortName);
      ChannelServices.RegisterChannel(channel, false);
      RemotingConfiguration.RegisterWellKnownServiceType(typeof(PopupRemoting.PopupRemoting), PopupController.PopupController.PopupObjectUri, WellKnownObjectMode.Singleton);
      try
      {
        var controller = new PopupController.PopupController(true);
        var answered = new ManualResetEvent(false);
        var response = PopupController.PopupController.UpdatesPopupUserResponse.Scheduled;
        controller.UpdatesPopupResponse += r => { response = r; answered.Set(); };

        Assert.False(controller.CanShowUpdatesPopup(false, false));
        Assert.True(controller.CanShowUpdatesPopup(true, false));
        Assert.True(controller.ShowUpdatesPopup(3, DateTime.Now.AddHours(1), false, true, false));
        Assert.Equal(3, popup.Shown);
        Assert.True(answered.WaitOne(15000));
        Assert.Equal(PopupController.PopupController.UpdatesPopupUserResponse.ApplyNow, response);
      }
      finally
      {
        ChannelServices.UnregisterChannel(channel);
        PopupRemoting.PopupObserver.Instance().Attach(null);
      }
    }

    private static void ScheduleRebootWindow(string cron, int minutes)
    {
      var schedules = new AgentRebootSchedules { Schedules = new List<Schedule> { new Schedule { ScheduleID = "w1", RebootWindow = cron, RebootDuration = minutes } } };
      ApplianceConfig.Instance.RebootSchedules = JsonConvert.SerializeObject(schedules);
    }

    [Fact]
    public void RebootManagerRebootsForAPendingRequestOnlyInsideItsWindow()
    {
      string folder = Path.Combine(Path.GetTempPath(), "pm-reboot-" + Guid.NewGuid().ToString("N"));
      Environment.SetEnvironmentVariable("REBOOT_STANDIN_DIR", folder);
      string record = Path.Combine(folder, "reboots.txt");
      ApplianceConfig.Instance.RebootType = ApplianceConfig.RebootManagerType.RebootIsScheduled;
      ApplianceConfig.Instance.RebootDelayMinutes = 0;
      RebootManager.Instance.SetReboot(new RebootData(RebootDataType.WINDOWS_UPDATE, RebootDataAction.RESTART));
      Assert.True(RebootManager.Instance.IsRebootPending(RebootDataType.PATCH_MANAGEMENT));

      // A daily one-minute window twelve hours away: nothing is started.
      ScheduleRebootWindow(string.Format("0 0 {0} * * ? *", (DateTime.Now.Hour + 12) % 24), 1);
      new RebootManager.RebootTask().Execute(null);
      Thread.Sleep(3000);
      Assert.False(File.Exists(record));

      // A window opening every minute and lasting five: the reboot is carried out.
      ScheduleRebootWindow("0 0/1 * * * ? *", 5);
      new RebootManager.RebootTask().Execute(null);
      for (int i = 0; i < 40 && !File.Exists(record); i++) Thread.Sleep(500);
      Assert.Contains("REBOOT PATCH_MANAGEMENT", File.ReadAllText(record));
    }

    [Fact]
    public void ConfigureServiceWritesTheSettingsIntoRSMSettingsOnlyWhenTheyChange()
    {
      string settingsPath = Path.Combine(Utility.ApplianceBaseDirectory, "..", "NRM", "RSMWeb", "RSMSettings.xml");
      Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
      File.WriteAllText(settingsPath, "<Settings>"
        + "<Group Name=\"RemoteControl\"><Item Key=\"Active\" Value=\"No\" /><Item Key=\"WarningDuration\" Value=\"0\" /></Group>"
        + "<Group Name=\"RSMWinServiceSetting\"><Item Key=\"TargetRSMPort\" Value=\"0\" /></Group>"
        + "<Group Name=\"Login\"><Item Key=\"Active\" Value=\"\" /><Item Key=\"Username\" Value=\"\" /><Item Key=\"Domain\" Value=\"\" /><Item Key=\"Password\" Value=\"\" /></Group></Settings>");
      RCConfig.Instance.RSMEnabled = true;
      RCConfig.Instance.RSM_TargetPort = 5901;
      RCConfig.Instance.RSMAutoLogin = true;
      RCConfig.Instance.RSMLoginUsername = "CORP\\helpdesk";
      RCConfig.Instance.RSMLoginPassword = "pa55word";

      string message;
      Assert.True(NRMInterface.ConfigureService(out message), message);
      string text = File.ReadAllText(settingsPath);
      Assert.Contains("Key=\"Active\" Value=\"Yes\"", text);
      Assert.Contains("Key=\"TargetRSMPort\" Value=\"5901\"", text);
      Assert.Contains("Key=\"Username\" Value=\"helpdesk\"", text);
      Assert.Contains("Key=\"Domain\" Value=\"CORP\"", text);
      Assert.DoesNotContain("pa55word", text);

      // Nothing changed: the file is left alone, so the services are not restarted.
      Assert.False(NRMInterface.ConfigureService(out message));
      Assert.Null(message);
    }
  }
}

/*
 * Drives patch management through the agent's singletons: applying a profile, detection and
 * install triggers, the updates popup, maintenance-window reboots and the remote-support install.
 * WithPatchManagement builds the shared setup. It provides an update catalog file, a StandInServer
 * holding patch approvals for appliance 1001, and ServerConfig and ApplianceConfig pointed at that
 * server before the profile is applied. Install tests add a probe update cache published over
 * remoting on port 15000. State carries over between tests through the singletons, InstallMngr and
 * the approvals file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using dradaria.agent.controller;
using dradaria.agent.framework;
using dradaria.agent.framework.Communication.APC;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.PatchManagement.Managers;
using dradaria.agent.framework.PatchManagement.Objects;
using dradaria.agent.framework.util;
using dradaria.agent.Reboot;
using QTaskScheduler;
using RemoteControl;
using Xunit;

namespace dradaria.agent.Tests
{
  public class PatchManagerTests
  {
    /// <summary>
    /// One profile option: key1 names it and values holds its single value.
    /// </summary>
    private static T_Config Option(string key, string value)
    {
      return new T_Config { key1 = key, values = new[] { value } };
    }

    [Fact]
    public void ApplyProfileWritesPatchConfigAndSchedulesDetectionAndInstall()
    {
      // The profile is one T_Config whose complexValues are the options. Quartz cron fields run
      // seconds, minutes, hours, so detection is daily at 03:00 and the scheduled install is at
      // 04:30.
      var profile = new[] { new T_Config { complexValues = new[] {
        Option("patchenabled", "true"),
        Option("detectionfrequency", "0 0 3 * * ? *"),
        Option("enablescheduledpatchinstallation", "true"),
        Option("scheduledinstalltime", "0 30 4 * * ? *"),
        Option("installnowpopupadmin", "false"),
        Option("installnowpopupnonadmin", "false") } } };

      PatchManager.PatchManager.Instance.ApplyProfile(profile);

      // The install schedule must reach PatchConfig.xml in the config folder under
      // Utility.ApplianceBaseDirectory.
      string config = File.ReadAllText(Path.Combine(Utility.ApplianceBaseDirectory, "config", "PatchConfig.xml"));
      Assert.Contains("0 30 4 * * ? *", config);
      Assert.True(PatchManager.PatchManager.Instance.IsPatchManagementEnabled);
      // Both jobs must be registered in group "BranovikPatch". GetJobDetail returns null for a job
      // that is not scheduled.
      Assert.NotNull(QuartzExtended.Instance.Scheduler.GetJobDetail(PatchManager.PatchManager.PatchDetection, "BranovikPatch"));
      Assert.NotNull(QuartzExtended.Instance.Scheduler.GetJobDetail(PatchManager.PatchManager.PatchInstall, "BranovikPatch"));
      // .Value throws if no install event was computed. From "0 30 4 * * ? *" the next one falls
      // at 04:30.
      DateTime next = PatchManager.PatchManager.Instance.NextInstallEvent.Value;
      Assert.Equal(4, next.Hour);
      Assert.Equal(30, next.Minute);
    }

    private static string CatalogUpdate(string id, string file, string reboot)
    {
      return "<Update UpdateID='" + id + "' Title='Update " + id + "' Type='Software' RebootBehavior='" + reboot + "' LastDeploymentChangeTime='2024-01-02T00:00:00'>"
        + "<Description>fix</Description><KB>" + id.Substring(0, 6) + "</KB><Category ID='0fa1201d-4330-4fa8-8ae9-b877473b6441' Name='Security Updates' Type='UpdateClassification'/>"
        + "<Update UpdateID='" + id + "-file' Title='file'><DownloadContent Url='" + new Uri(file).AbsoluteUri + "'/></Update></Update>";
    }

    /// <summary>
    /// The agent's side of detection and install: an update catalog, the update service, the
    /// management server stand-in for appliance 1001 (with the given patch approvals), patch
    /// management enabled by a profile. Hands the folder and the server's data folder to the job.
    /// </summary>
    private static void WithPatchManagement(string approvedUpdate, Func<string, string> catalog, Action<string, string> job)
    {
      // Each call gets its own folder. The server's approvals for appliance 1001 go under config,
      // and its submissions arrive under received.
      string dir = Path.Combine(Path.GetTempPath(), "pm-patch-" + Guid.NewGuid().ToString("N"));
      string data = Path.Combine(dir, "server");
      Directory.CreateDirectory(Path.Combine(data, "appliances", "1001", "config"));
      File.WriteAllText(Path.Combine(data, "appliances", "1001", "config", "PatchApproval.xml"),
        "<ArrayOfT_Config><T_Config><key1>PatchApproval</key1><complexValues><T_Config><key1>" + approvedUpdate + "</key1><key2>false</key2><values><string>Install</string></values></T_Config></complexValues></T_Config></ArrayOfT_Config>");
      Environment.SetEnvironmentVariable("WUA_CATALOG_FILE", Path.Combine(dir, "catalog.xml"));
      File.WriteAllText(Path.Combine(dir, "catalog.xml"), "<UpdateCatalog>" + catalog(dir) + "</UpdateCatalog>");
      Environment.SetEnvironmentVariable("SERVICE_CONTROL_STANDIN_DIR", dir);
      File.WriteAllText(Path.Combine(dir, "services.txt"), "wuauserv|Update service|Running|Automatic|Win32ShareProcess|||\n");
      int port = ManagementServerTests.FreePort();
      var server = new ManagementServer.StandInServer(port, data);
      server.Start();
      try
      {
        // These are set first, so from here on the agent's calls reach this server on this port
        // with session 0, as appliance 1001, which matches the data folder.
        ServerConfig.Instance.Protocol = "http";
        ServerConfig.Instance.ServerIP = "127.0.0.1";
        ServerConfig.Instance.Port = port;
        ServerConfig.Instance.AgentSessionId = 0;
        ApplianceConfig.Instance.ApplianceID = 1001;
        PatchManager.PatchManager.Instance.ApplyProfile(new[] { new T_Config { complexValues = new[] {
          Option("patchenabled", "true"), Option("detectionfrequency", "0 0 3 * * ? *"), Option("enablescheduledpatchinstallation", "true"),
          Option("scheduledinstalltime", "0 30 4 * * ? *"), Option("installnowpopupadmin", "false"), Option("installnowpopupnonadmin", "false") } } });
        // The received folder is passed by path and may not exist until the agent submits
        // something.
        job(dir, Path.Combine(data, "appliances", "1001", "received"));
      }
      finally
      {
        // The server stops even when the job throws. The environment variables and singleton
        // settings stay as set.
        server.Stop();
      }
    }

    [Fact]
    public void DetectionTriggerScansTheUpdateCatalogAndReportsItsUpdatesToTheServer()
    {
      string missing = Guid.NewGuid().ToString(), installed = Guid.NewGuid().ToString();
      // Marks the update as installed by inserting IsInstalled='true' right after its Type
      // attribute.
      Func<string, string> installedUpdate = dir => CatalogUpdate(installed, Path.Combine(dir, "b.cab"), "NeverReboots").Replace("Type='Software'", "Type='Software' IsInstalled='true'");
      WithPatchManagement(Guid.NewGuid().ToString(), installedUpdate, (dir, received) =>
      {
        // An update the machine misses appears after patch management started.
        File.WriteAllText(Environment.GetEnvironmentVariable("WUA_CATALOG_FILE"), "<UpdateCatalog>" + CatalogUpdate(missing, Path.Combine(dir, "a.cab"), "NeverReboots") + installedUpdate(dir) + "</UpdateCatalog>");
        // A fixed next fire time in UTC. The trigger must store it as NextDetectionEvent converted
        // to local time.
        DateTime next = new DateTime(2030, 1, 2, 3, 0, 0, DateTimeKind.Utc);

        PatchManager.PatchManager.Instance.OnQuartzTrigger(PatchManager.PatchManager.PatchDetection, next);

        Assert.Equal(next.ToLocalTime(), PatchManager.PatchManager.Instance.NextDetectionEvent);

        // Takes the last submission that holds patch_status and names the missing update. Last
        // throws if none was received.
        string status = Directory.GetFiles(received, "*PatchSubmitTableData.xml").Select(File.ReadAllText).Last(t => t.Contains("patch_status") && t.Contains(missing));
        // The patchguid pair for the missing update must be followed directly by a status pair
        // reading Not Installed. \s* allows whitespace between the elements.
        Assert.Matches("<Key>patchguid</Key>\\s*<Value>" + missing + "</Value>\\s*</T_KeyValuePair>\\s*<T_KeyValuePair>\\s*<Key>status</Key>\\s*<Value>Not Installed", status);
        Assert.Contains(installed, status);
        // Detection also writes one metadata file per update, named by its GUID, under
        // Mngr.PatchMetadataDir.
        Assert.True(File.Exists(Path.Combine(Mngr.PatchMetadataDir, missing + ".xml")));
      });
    }

    [Fact]
    public void InstallTriggerInstallsTheApprovedUpdateThroughTheProbeCacheAndAsksForAReboot()
    {
      string approved = Guid.NewGuid().ToString();
      WithPatchManagement(approved, dir => CatalogUpdate(approved, Path.Combine(dir, "kb.cab"), "AlwaysRequiresReboot"), (dir, received) =>
      {
        // kb.cab is the file named by the catalog's download URL. It must exist before the install
        // fetches it.
        File.WriteAllText(Path.Combine(dir, "kb.cab"), "patch payload");
        // The probe's update cache, where the agent looks for it (port 15000).
        var channel = new TcpChannel(new System.Collections.Hashtable { { "port", 15000 }, { "bindTo", "127.0.0.1" }, { "name", "probe" + Guid.NewGuid().ToString("N") } }, null, null);
        ChannelServices.RegisterChannel(channel, false);
        var cache = new NUSPublic.UpdateService(Path.Combine(dir, "probecache"));
        Directory.CreateDirectory(cache.CacheRoot);
        RemotingServices.Marshal(cache, "UpdateService");
        ApplianceConfig.Instance.ProbeVersions = new List<HostVersionPair<string, string>> { new HostVersionPair<string, string>("127.0.0.1", "1.0") };
        ApplianceConfig.Instance.AllowReboot = true;
        // Taken one second back so a request made in the same instant still counts, while requests
        // cached from earlier tests fall before it.
        DateTime asked = DateTime.Now.AddSeconds(-1);
        try
        {
          // The order matters: detection learns the catalog, the refresh pulls approvals from the
          // server, and the install trigger then runs with its next fire time a day ahead.
          PatchManager.PatchManager.Instance.OnQuartzTrigger(PatchManager.PatchManager.PatchDetection, null);
          PatchManager.PatchManager.Instance.OnRefreshPatchApprovals();
          PatchManager.PatchManager.Instance.OnQuartzTrigger(PatchManager.PatchManager.PatchInstall, DateTime.UtcNow.AddDays(1));

          RebootData reboot = null;
          // Polls up to 120 × 0.5 s = 60 s for a WINDOWS_UPDATE reboot request newer than asked.
          for (int i = 0; i < 120 && (reboot == null || reboot.ReqDtTm < asked); i++)
          {
            Thread.Sleep(500);
            RebootDataCache.Instance.CachedRebootData.TryGetValue(RebootDataType.WINDOWS_UPDATE, out reboot);
          }
          Assert.True(reboot != null && reboot.ReqDtTm >= asked, "no reboot was asked for");
          // The install writes IsInstalled="true" back into the catalog file.
          Assert.Contains("IsInstalled=\"true\"", File.ReadAllText(Environment.GetEnvironmentVariable("WUA_CATALOG_FILE")));
          // Newlines are removed because '.' does not match them. ((?!</Metric>).)* keeps the
          // match inside one Metric element, so Deployed must belong to the approved GUID.
          Assert.Matches("<Guid>" + approved + "</Guid>((?!</Metric>).)*<CurrentState>Deployed</CurrentState>", File.ReadAllText(Approvals.PatchApprovalFile).Replace("\n", ""));
          // The update must also have been placed in the probe cache, in a folder named by the
          // update id plus ".1".
          Assert.True(File.Exists(Path.Combine(cache.CacheRoot, approved + ".1", "kb.cab")));
        }
        finally
        {
          // Releases port 15000 so a later test can bind it again.
          RemotingServices.Disconnect(cache);
          ChannelServices.UnregisterChannel(channel);
        }
      });
    }

    /// <summary>
    /// The observer records the count it was asked to show and sets Visible to false after showing,
    /// so it never reports a visible popup. It always answers ApplyNow.
    /// </summary>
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
      // The observer joins the PopupObserver singleton, and the PopupRemoting object is served
      // over IPC under the port name and URI the controller uses.
      PopupRemoting.PopupObserver.Instance().Attach(popup);
      var channel = new IpcChannel(PopupController.PopupController.PopupPortName);
      ChannelServices.RegisterChannel(channel, false);
      RemotingConfiguration.RegisterWellKnownServiceType(typeof(PopupRemoting.PopupRemoting), PopupController.PopupController.PopupObjectUri, WellKnownObjectMode.Singleton);
      try
      {
        var controller = new PopupController.PopupController(true);
        var answered = new ManualResetEvent(false);
        // The response starts at Scheduled, so ApplyNow can only come from the event.
        var response = PopupController.PopupController.UpdatesPopupUserResponse.Scheduled;
        controller.UpdatesPopupResponse += r => { response = r; answered.Set(); };

        // With the second argument false, only a true first argument lets the popup be shown.
        Assert.False(controller.CanShowUpdatesPopup(false, false));
        Assert.True(controller.CanShowUpdatesPopup(true, false));
        Assert.True(controller.ShowUpdatesPopup(3, DateTime.Now.AddHours(1), false, true, false));
        Assert.Equal(3, popup.Shown);
        // Waits up to 15 s for the controller to raise the user's choice.
        Assert.True(answered.WaitOne(15000));
        Assert.Equal(PopupController.PopupController.UpdatesPopupUserResponse.ApplyNow, response);
      }
      finally
      {
        ChannelServices.UnregisterChannel(channel);
        // Detaches the observer so later tests do not reach this one.
        PopupRemoting.PopupObserver.Instance().Attach(null);
      }
    }

    /// <summary>
    /// The server's maintenance schedule with one reboot window, through the agent's handling of
    /// the appliance config.
    /// </summary>
    private static void ScheduleRebootWindow(TaskHandler handler, string cron, int minutes)
    {
      // One maintenance record, w1, with the reboot window cron and its duration in minutes,
      // wrapped the way the appliance config list arrives.
      var schedule = new T_Config { key1 = "MaintenanceScheduleList", complexValues = new[] { new T_Config { complexValues = new[] {
        Option("RecordID", "w1"), Option("RebootWindow", cron), Option("RebootDuration", minutes.ToString()) } } } };
      // DealWithApplianceData is private, so it is called by reflection. If GetMethod finds no
      // such method it returns null, and Invoke then throws NullReferenceException.
      typeof(TaskHandler).GetMethod("DealWithApplianceData", BindingFlags.NonPublic | BindingFlags.Instance)
        .Invoke(handler, new object[] { new[] { new T_Config { complexValues = new[] { schedule } } } });
    }

    [Fact]
    public void RebootManagerRebootsForAPendingRequestOnlyInsideItsWindow()
    {
      string folder = Path.Combine(Path.GetTempPath(), "pm-reboot-" + Guid.NewGuid().ToString("N"));
      // The test checks for a reboot by looking for reboots.txt in the folder named by
      // REBOOT_STANDIN_DIR.
      Environment.SetEnvironmentVariable("REBOOT_STANDIN_DIR", folder);
      string record = Path.Combine(folder, "reboots.txt");
      var handler = new TaskHandler(null);
      // A WINDOWS_UPDATE restart request must count as pending when asked about PATCH_MANAGEMENT.
      RebootManager.Instance.SetReboot(new RebootData(RebootDataType.WINDOWS_UPDATE, RebootDataAction.RESTART));
      Assert.True(RebootManager.Instance.IsRebootPending(RebootDataType.PATCH_MANAGEMENT));

      // A daily one-minute window twelve hours away: nothing is started.
      ScheduleRebootWindow(handler, string.Format("0 0 {0} * * ? *", (DateTime.Now.Hour + 12) % 24), 1);
      new RebootManager.RebootTask().Execute(null);
      // Gives the task 3 s to act before checking that nothing was recorded.
      Thread.Sleep(3000);
      Assert.False(File.Exists(record));

      // A window opening every minute and lasting five: the reboot is carried out.
      ScheduleRebootWindow(handler, "0 0/1 * * * ? *", 5);
      new RebootManager.RebootTask().Execute(null);
      // Polls up to 40 × 0.5 s = 20 s for the record.
      for (int i = 0; i < 40 && !File.Exists(record); i++) Thread.Sleep(500);
      // The record names PATCH_MANAGEMENT even though the request was made as WINDOWS_UPDATE.
      Assert.Contains("REBOOT PATCH_MANAGEMENT", File.ReadAllText(record));
    }

    /// <summary>
    /// The remote-support package as the install receives it: the service stand-in, its web host
    /// and the settings file, under NRM\ (the archive is extracted one level above that folder).
    /// </summary>
    private static string RemoteSupportPackage(string dir)
    {
      string package = Path.Combine(dir, "RSM.zip");
      // The binaries go under NRM/ in the archive. The settings start with Active No, port 0 and
      // an empty login, so the expected values below can only come from RCConfig.
      using (var zip = new Ionic.Zip.ZipFile())
      {
        zip.AddFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RSMWinService.exe"), "NRM");
        zip.AddFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RSMWebHost.dll"), "NRM");
        zip.AddEntry("NRM/RSMWeb/RSMSettings.xml", "<Settings>"
          + "<Group Name=\"RemoteControl\"><Item Key=\"Active\" Value=\"No\" /><Item Key=\"WarningDuration\" Value=\"0\" /></Group>"
          + "<Group Name=\"RSMWinServiceSetting\"><Item Key=\"TargetRSMPort\" Value=\"0\" /></Group>"
          + "<Group Name=\"Login\"><Item Key=\"Active\" Value=\"\" /><Item Key=\"Username\" Value=\"\" /><Item Key=\"Domain\" Value=\"\" /><Item Key=\"Password\" Value=\"\" /></Group></Settings>");
        zip.Save(package);
      }
      return package;
    }

    [Fact]
    public void RemoteControlStartInstallsTheEnabledRemoteSupportAndConfigureServiceRewritesRSMSettingsOnlyWhenTheyChange()
    {
      string dir = Path.Combine(Path.GetTempPath(), "nrm-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      Environment.SetEnvironmentVariable("SERVICE_CONTROL_STANDIN_DIR", dir);
      Environment.SetEnvironmentVariable("GAC_STANDIN_DIR", dir);
      // Expected in the settings: Active Yes, port 5901, and the login split at the backslash into
      // Domain CORP and Username helpdesk. The password must not appear in plain text.
      RCConfig.Instance.RSMEnabled = true;
      RCConfig.Instance.RSM_TargetPort = 5901;
      RCConfig.Instance.RSMAutoLogin = true;
      RCConfig.Instance.RSMLoginUsername = "CORP\\helpdesk";
      RCConfig.Instance.RSMLoginPassword = "pa55word";

      string message;
      // The package is copied as RSM.zip into the test's base directory, overwriting any earlier
      // copy, before Start runs.
      File.Copy(RemoteSupportPackage(dir), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RSM.zip"), true);
      RemoteControlMainentance.Instance.Start();
      // The install must register RSMWebServer as running in services.txt and list the RSMWebHost
      // assembly in gac.txt.
      Assert.Contains("RSMWebServer|Remote Support Web Server|Running|", File.ReadAllText(Path.Combine(dir, "services.txt")));
      Assert.Contains("RSMWebHost, Version=", File.ReadAllText(Path.Combine(dir, "gac.txt")));
      // The settings land in NRM/RSMWeb, one level above the appliance base directory.
      string settingsPath = Path.Combine(Utility.ApplianceBaseDirectory, "..", "NRM", "RSMWeb", "RSMSettings.xml");
      string text = File.ReadAllText(settingsPath);
      Assert.Contains("Key=\"Active\" Value=\"Yes\"", text);
      Assert.Contains("Key=\"TargetRSMPort\" Value=\"5901\"", text);
      Assert.Contains("Key=\"Username\" Value=\"helpdesk\"", text);
      Assert.Contains("Key=\"Domain\" Value=\"CORP\"", text);
      Assert.DoesNotContain("pa55word", text);

      // Nothing changed since the install applied them: the file is left alone, so the services
      // are not restarted.
      Assert.False(NRMInterface.ConfigureService(out message));
      Assert.Null(message);
    }

    [Fact]
    public void AnImmediateInstallAskedForDuringAScheduledInstallLeavesTheScheduledInstallToInstallItsUpdate()
    {
      string approved = Guid.NewGuid().ToString();
      WithPatchManagement(approved, dir => CatalogUpdate(approved, Path.Combine(dir, "kb.cab"), "NeverReboots"), (dir, received) =>
      {
        File.WriteAllText(Path.Combine(dir, "kb.cab"), "patch payload");
        var channel = new TcpChannel(new System.Collections.Hashtable { { "port", 15000 }, { "bindTo", "127.0.0.1" }, { "name", "probe" + Guid.NewGuid().ToString("N") } }, null, null);
        ChannelServices.RegisterChannel(channel, false);
        var cache = new NUSPublic.UpdateService(Path.Combine(dir, "probecache"));
        Directory.CreateDirectory(cache.CacheRoot);
        RemotingServices.Marshal(cache, "UpdateService");
        ApplianceConfig.Instance.ProbeVersions = new List<HostVersionPair<string, string>> { new HostVersionPair<string, string>("127.0.0.1", "1.0") };
        // finished counts InstallFinished events. It is updated with Interlocked and read with
        // Volatile.Read because the handlers may run on another thread.
        int finished = 0;
        bool asked = false;
        // The user asks for an immediate install while the scheduled one runs.
        InstallMngr.StartingInstallHandler askNow = (sender, count) => { if (!asked) { asked = true; InstallMngr.Instance.LaunchInstallThread(true); } };
        InstallMngr.InstallFinishedHandler done = () => Interlocked.Increment(ref finished);
        // A pass left running by an earlier job would make the scheduled install be dropped.
        for (int i = 0; i < 120 && InstallMngr.Instance.IsBusy; i++)
        {
          Thread.Sleep(500);
        }
        InstallMngr.Instance.StartingInstall += askNow;
        InstallMngr.Instance.InstallFinished += done;
        try
        {
          PatchManager.PatchManager.Instance.OnQuartzTrigger(PatchManager.PatchManager.PatchDetection, null);
          PatchManager.PatchManager.Instance.OnRefreshPatchApprovals();
          PatchManager.PatchManager.Instance.OnQuartzTrigger(PatchManager.PatchManager.PatchInstall, DateTime.UtcNow.AddDays(1));

          // Two finishes are expected, the scheduled pass and the immediate one, polled for up to
          // 60 s.
          for (int i = 0; i < 120 && Volatile.Read(ref finished) < 2; i++)
          {
            Thread.Sleep(500);
          }
          Assert.True(asked, "the scheduled install did not start");
          // Exactly two finishes: the immediate request neither adds a third pass nor replaces the
          // scheduled one.
          Assert.Equal(2, Volatile.Read(ref finished));
          Assert.Contains("IsInstalled=\"true\"", File.ReadAllText(Environment.GetEnvironmentVariable("WUA_CATALOG_FILE")));
        }
        finally
        {
          // Unsubscribes the handlers so later tests' installs do not trigger them.
          InstallMngr.Instance.StartingInstall -= askNow;
          InstallMngr.Instance.InstallFinished -= done;
          RemotingServices.Disconnect(cache);
          ChannelServices.UnregisterChannel(channel);
        }
      });
    }

    [Fact]
    public void ApprovalsRefreshedAgainTakeInANewApprovalListedAfterAnUpdateWithoutFiles()
    {
      string fileless = Guid.NewGuid().ToString(), added = Guid.NewGuid().ToString();
      // The regex strips the nested "-file" update from the first entry, leaving that update with
      // no download content. The non-greedy .*? stops at the first </Update>, which closes the
      // nested one. The second update keeps its file entry.
      Func<string, string> catalog = dir => System.Text.RegularExpressions.Regex.Replace(CatalogUpdate(fileless, Path.Combine(dir, "none.cab"), "NeverReboots"), "<Update UpdateID='[^']*-file'.*?</Update>", "")
        + CatalogUpdate(added, Path.Combine(dir, "kb.cab"), "NeverReboots");
      WithPatchManagement(fileless, catalog, (dir, received) =>
      {
        // A pass left running by an earlier job would write the approvals back over this one's.
        for (int i = 0; i < 120 && InstallMngr.Instance.IsBusy; i++)
        {
          Thread.Sleep(500);
        }
        try
        {
          PatchManager.PatchManager.Instance.OnQuartzTrigger(PatchManager.PatchManager.PatchDetection, null);
          PatchManager.PatchManager.Instance.OnRefreshPatchApprovals();
          // After the first refresh the approvals hold the update that has no files.
          Assert.Contains("<Guid>" + fileless + "</Guid>", File.ReadAllText(Approvals.PatchApprovalFile));

          // The server now approves a second update as well.
          File.WriteAllText(Path.Combine(Path.GetDirectoryName(received), "config", "PatchApproval.xml"),
            "<ArrayOfT_Config><T_Config><key1>PatchApproval</key1><complexValues>"
            + "<T_Config><key1>" + fileless + "</key1><key2>false</key2><values><string>Install</string></values></T_Config>"
            + "<T_Config><key1>" + added + "</key1><key2>false</key2><values><string>Install</string></values></T_Config>"
            + "</complexValues></T_Config></ArrayOfT_Config>");
          PatchManager.PatchManager.Instance.OnRefreshPatchApprovals();

          // The second refresh must take in the new approval even though it is listed after the
          // update without files.
          Assert.Contains("<Guid>" + added + "</Guid>", File.ReadAllText(Approvals.PatchApprovalFile));
        }
        finally
        {
          // Left behind, these approvals would be installed by later jobs.
          File.Delete(Approvals.PatchApprovalFile);
        }
      });
    }
  }
}

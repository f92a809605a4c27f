/*
 * Runs one agent in a separate application domain against a local management server and a
 * file-based update server, then checks the update server data and the calls the management server
 * recorded. Scenario builds everything once for the whole class: it copies sample data and
 * binaries into a temporary folder and writes the agent's config files and UpdateServer.xml. It
 * then starts the server, creates the domain and pushes the three WSUS configurations through
 * AgentSide. It waits for the needed-patches submission and keeps a snapshot in AfterCommands. The
 * group, approval, settings and discovery tests read that snapshot or the recorded calls. The
 * cleanup and approval-file tests change the live UpdateServer.xml, which the other tests in the
 * class share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using dradaria.agent.controller;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using ManagementServer;
using WSUSModule;
using Xunit;

namespace dradaria.agent.Tests
{
  /// <summary>
  /// One agent, in its own application domain, with an update server data file beside its
  /// binaries and the management server stand-in behind ServerProxy. The server's WSUS settings,
  /// group layout and approval list come from the stand-in through the agent's config dispatch
  /// (TaskHandler), which hands them to WSUSConfigManager; the command manager's first
  /// tick (a minute after the settings enable it) runs the commands; the cleanup task runs after.
  /// </summary>
  public class WsusTests : IClassFixture<WsusTests.Scenario>
  {
    /// <summary>
    /// Update ids: U1 and U2 have status rows for pc-1 and pc-2 in the update server data, U3 is
    /// superseded by U1, U4 is marked expired, and the approval list declines U5.
    /// </summary>
    private const string U1 = "11111111-0000-0000-0000-000000000001";
    private const string U2 = "11111111-0000-0000-0000-000000000002";
    private const string U3 = "11111111-0000-0000-0000-000000000003";
    private const string U4 = "11111111-0000-0000-0000-000000000004";
    private const string U5 = "11111111-0000-0000-0000-000000000005";
    /// <summary>
    /// Product category ids: P1 starts subscribed and the server config turns it off; P2 starts
    /// unsubscribed and is turned on. C1 is the only classification.
    /// </summary>
    private const string P1 = "22222222-0000-0000-0000-000000000001";
    private const string P2 = "22222222-0000-0000-0000-000000000002";
    private const string C1 = "33333333-0000-0000-0000-000000000001";

    /// <summary>
    /// As a MarshalByRefObject, Scenario receives a proxy from CreateInstanceAndUnwrap, so each
    /// call runs inside the agent's domain, with that domain's own ServerProxy.Instance and
    /// WSUSConfigManager statics.
    /// </summary>
    public class AgentSide : MarshalByRefObject
    {
      /// <summary>
      /// A leaf entry. An empty values array becomes null rather than an empty array, so an item
      /// given no values carries null.
      /// </summary>
      private static T_Config Item(string key1, string key2, params string[] values)
      {
        return new T_Config { key1 = key1, key2 = key2, values = values.Length == 0 ? null : values };
      }

      /// <summary>
      /// A tree node whose only value is its name. Its children go in complexValues, which is null
      /// when there are none.
      /// </summary>
      private static T_Config Node(string key1, string name, params T_Config[] children)
      {
        return new T_Config { key1 = key1, values = new[] { name }, complexValues = children.Length == 0 ? null : children };
      }

      /// <summary>
      /// The three WSUS configurations, shaped as the server sends them, put into the stand-in's
      /// config folder and fetched and handed on by the agent's config dispatch, server config first.
      /// </summary>
      public void ReceiveConfig(string configFolder)
      {
        // Product, classification and language lists hold "id,on" or "id,off" pairs; the settings
        // test expects them to end up as a subscription to P2 only, C1, and the language de.
        IntegratedBackupTests.Write(Path.Combine(configFolder, "WSUSServerConfig.xml"), new[] { new T_Config { key1 = "WSUSServer", complexValues = new[] {
          Item("url", null, "http://127.0.0.1:8530"), Item("port", null, "8530"),
          Item("SupportedProducts", null, P1 + ",off", P2 + ",on"), Item("UpdateClassifications", null, C1 + ",on"),
          Item("UpdateLanguages", null, "de,on"), Item("FirstSyncStartTime", null, "03:00:00"), Item("NoOfSynsPerDay", null, "4"),
          Item("DownloadFromMicrosoftUpdate", null, "false"), Item("DownloadExpressPackages", null, "true"), Item("Enabled", null, "true") } } });
        // Nesting is System, So1, Acme, then Servers holding pc-1, with pc-2 directly under Acme.
        // The group test expects the folder level as a group named Acme%Servers.
        IntegratedBackupTests.Write(Path.Combine(configFolder, "WSUSGroupConfig.xml"), new[] { Node("SYSTEM", "System",
          Node("computergroup_SO", "So1", Node("computergroup_CUSTOMER", "Acme",
            Node("computergroup_FOLDER", "Servers", Node("computer", "pc-1")), Node("computer", "pc-2")))) });
        // U1 gets Install on Acme's Servers folder with a deadline. U2 gets Uninstall for Acme and
        // Install for Nobody, a group the layout lacks. U5 is a bare item whose only value is
        // Declined.
        IntegratedBackupTests.Write(Path.Combine(configFolder, "WSUSPatchApproval.xml"), new[] { new T_Config { key1 = "WSUSPatchApproval", complexValues = new[] {
          new T_Config { key1 = U1, complexValues = new[] { Item("Acme", "Servers", "Install", "2030-01-02 03:04:05") } },
          new T_Config { key1 = U2, complexValues = new[] { Item("Acme", null, "Uninstall"), Item("Nobody", null, "Install") } },
          Item(U5, null, "Declined") } } });
        // Has ServerProxy check its configs, so the files written just above can be picked up
        // before the dispatch reads them.
        ServerProxy.Instance.CheckConfig();
        var handler = new TaskHandler(null);
        // ProcessConfigType is non-public and is reached by reflection. Its first parameter's type
        // is the config-kind enum, and the loop below parses the kind names into that enum.
        MethodInfo dispatch = typeof(TaskHandler).GetMethod("ProcessConfigType", BindingFlags.NonPublic | BindingFlags.Instance);
        Type configType = dispatch.GetParameters()[0].ParameterType;
        EventInfo updated = typeof(TaskHandler).GetEvent("ConfigUpdated", BindingFlags.NonPublic | BindingFlags.Instance);
        // Binds List<configType>.Add as a handler of the non-public ConfigUpdated event so the
        // event has a subscriber. This works only if the handler signature takes one configType
        // and returns void. The collected values are never read.
        updated.GetAddMethod(true).Invoke(handler, new object[] { Delegate.CreateDelegate(updated.EventHandlerType, Activator.CreateInstance(typeof(List<>).MakeGenericType(configType)), "Add") });
        // Approvals are dispatched last, after the group layout whose group names they refer to.
        foreach (string type in new[] { "WSUSServerConfig", "WSUSGroupConfig", "WSUSPatchApproval" })
        {
          dispatch.Invoke(handler, new[] { Enum.Parse(configType, type) });
        }
      }

      /// <summary>
      /// Runs the cleanup task synchronously in the agent's domain with all five flags set to the
      /// string "true". The task reports progress and its final status as RemoteExecutionTaskSubmit
      /// calls, which WaitFor polls for by task id.
      /// </summary>
      public void Cleanup(int taskId)
      {
        Hashtable flags = new Hashtable();
        foreach (string flag in new[] { "cleanupObsoleteComputers", "cleanupObsoleteUpdates", "cleanupUnneededContentFiles", "declineExpiredUpdates", "declineSupersededUpdates" })
        {
          flags[flag] = "true";
        }
        Assert.Null(new WSUSCleanupTask().Execute(new DTORequest(flags) { TaskID = taskId }));
      }

      /// <summary>
      /// The approval list as the server sends a long one: the path of a gzipped file to download.
      /// </summary>
      public void ReceiveApprovalFile(string path)
      {
        // The value pair is a path and an empty string. The approval-file test writes the gzip
        // under DataFolder/files and passes the part of the path after that folder.
        global::WSUSManager.WSUSConfigManager.SubmitPatchApprovals(new[] { new T_Config { key1 = "WSUSPatchApproval", values = new[] { path, "" } } });
      }
    }

    public class Scenario : IDisposable
    {
      private readonly StandInServer server;
      private readonly AppDomain domain;

      /// <summary>
      /// The temporary root holding data, bin and config; Dispose deletes it recursively.
      /// </summary>
      public string Root { get; private set; }
      public string DataFolder { get; private set; }
      public string UpdateServerFile { get; private set; }
      public AgentSide Agent { get; private set; }
      /// <summary>
      /// The update server data as the commands left it, before the cleanup.
      /// </summary>
      public XElement AfterCommands { get; private set; }

      public Scenario()
      {
        // A fresh GUID per run keeps concurrent or leftover runs from sharing a folder.
        Root = Path.Combine(Path.GetTempPath(), "wsus-test-" + Guid.NewGuid().ToString("N"));
        DataFolder = Path.Combine(Root, "data");
        // Sample data becomes the server's data folder. Received reads the server's recorded calls
        // back from files under this folder.
        CopyFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleData"), DataFolder);
        int port = ManagementServerTests.FreePort();
        server = new StandInServer(port, DataFolder);
        server.Start();

        string bin = Path.Combine(Root, "bin");
        // The agent runs from a copy of the test binaries under Root/bin, with its config folder
        // next to it under Root.
        CopyFolder(AppDomain.CurrentDomain.BaseDirectory, bin);
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        // Points the agent at the local server on the free port over http.
        File.WriteAllText(Path.Combine(Root, "config", "ServerConfig.xml"),
          "<ServerConfig><ServerIP>127.0.0.1</ServerIP><Port>" + port + "</Port><Protocol>http</Protocol><AgentSessionId>0</AgentSessionId></ServerConfig>");
        // Both ids are 1001, the same id that appears in the appliances/1001/config path the
        // configurations are written to.
        File.WriteAllText(Path.Combine(Root, "config", "ApplianceConfig.xml"), "<ApplianceConfig><ApplianceID>1001</ApplianceID></ApplianceConfig>");
        File.WriteAllText(Path.Combine(Root, "config", "DiscoveryConfig.xml"), "<DiscoveryConfig><AssetDiscoApplianceID>1001</AssetDiscoApplianceID></DiscoveryConfig>");
        UpdateServerFile = Path.Combine(bin, "UpdateServer.xml");
        // pc-1 and pc-2 report the current time, while pc-old last reported in 2020. pc-old is the
        // computer the cleanup test expects deleted.
        string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        // Starting state: Client targeting, all languages enabled, binaries hosted on Microsoft
        // Update and only P1 subscribed, all of which the settings test expects changed. State
        // Ready lets the cleanup run; the busy-server test changes it temporarily. Group Old under
        // System holds pc-old.
        File.WriteAllText(UpdateServerFile,
          "<UpdateServer Port='8530' State='Ready' LastSyncStart='2024-05-01T02:00:00Z' LastSyncEnd='2024-05-01T02:30:00Z'>" +
          "<Configuration TargetingMode='Client' AllUpdateLanguagesEnabled='true' HostBinariesOnMicrosoftUpdate='true' />" +
          "<Subscription><Category Id='" + P1 + "' /></Subscription>" +
          "<Category Id='" + P1 + "' Title='Operating System A' /><Category Id='" + P2 + "' Title='Office Suite B' />" +
          "<Classification Id='" + C1 + "' Title='Security Updates' />" +
          "<Group Id='44444444-0000-0000-0000-000000000001' Name='All Computers'>" +
          "<Group Id='44444444-0000-0000-0000-000000000002' Name='Unassigned Computers' />" +
          "<Group Id='44444444-0000-0000-0000-000000000003' Name='System'>" +
          "<Group Id='44444444-0000-0000-0000-000000000004' Name='Old'><Member Computer='pc-old' /></Group></Group></Group>" +
          "<Computer Id='pc-1' FullDomainName='pc-1.example.test' LastReportedStatusTime='" + now + "'>" +
          "<Status UpdateId='" + U1 + "' State='NotInstalled' /><Status UpdateId='" + U2 + "' State='Installed' /></Computer>" +
          "<Computer Id='pc-2' FullDomainName='pc-2.example.test' LastReportedStatusTime='" + now + "'><Status UpdateId='" + U1 + "' State='Downloaded' /></Computer>" +
          "<Computer Id='pc-old' FullDomainName='pc-old.example.test' LastReportedStatusTime='2020-01-01T00:00:00Z' />" +
          "<Update Id='" + U1 + "' Revision='2' Title='Security update one' Classification='" + C1 + "' ArrivalDate='2024-04-01T00:00:00Z' CreationDate='2024-03-30T10:00:00Z' MsrcSeverity='Critical' UninstallSupported='true' ContentSize='1000' ContentStored='true'>" +
          "<KB>500001</KB><Language>de</Language><License>Licence text</License><Supersedes Id='" + U3 + "' /><OldRevision Number='1' /></Update>" +
          "<Update Id='" + U2 + "' Title='Update two' ArrivalDate='2024-04-02T00:00:00Z' ContentSize='2000' ContentStored='true' />" +
          "<Update Id='" + U3 + "' Title='Update three' ArrivalDate='2024-01-01T00:00:00Z' ContentSize='300' ContentStored='true' />" +
          "<Update Id='" + U4 + "' Title='Expired update' ArrivalDate='2023-01-01T00:00:00Z' Expired='true' />" +
          "<Update Id='" + U5 + "' Title='Unwanted driver' ArrivalDate='2024-04-03T00:00:00Z' />" +
          "</UpdateServer>");

        // ApplicationBase is the copied bin folder, so the agent's domain loads assemblies from
        // there.
        domain = AppDomain.CreateDomain("agent", null, new AppDomainSetup { ApplicationBase = bin });
        Agent = (AgentSide)domain.CreateInstanceAndUnwrap(typeof(AgentSide).Assembly.FullName, typeof(AgentSide).FullName);
        Agent.ReceiveConfig(Path.Combine(DataFolder, "appliances", "1001", "config"));
        // The first tick comes a minute after the settings enabled the manager; it ends with the
        // needed-patches submission, which waits for the group layout.
        DateTime limit = DateTime.Now.AddMinutes(3);
        // Polls once a second for up to three minutes. If the time runs out, the constructor goes
        // on and snapshots whatever the file holds.
        while (Received("AssetDiscoJobSubmit").Count(c => c.Contains("wsus_server_patch_devicesneeding")) == 0 && DateTime.Now < limit)
        {
          Thread.Sleep(1000);
        }
        // Taken before any cleanup test runs, since those tests modify the live file.
        AfterCommands = XElement.Load(UpdateServerFile);
      }

      /// <summary>
      /// The calls of that name the management server stand-in received, oldest first.
      /// </summary>
      public string[] Received(string call)
      {
        // Matches files ending in "-<call>.xml" anywhere under DataFolder and orders them by full
        // path as an ordinal-style string sort.
        return Directory.GetFiles(DataFolder, "*-" + call + ".xml", SearchOption.AllDirectories).OrderBy(f => f).Select(File.ReadAllText).ToArray();
      }

      public void Dispose()
      {
        // Unloading the domain first ends the agent's threads before the server stops and its
        // folder is deleted.
        AppDomain.Unload(domain);
        server.Stop();
        Directory.Delete(Root, true);
      }
    }

    private readonly Scenario scenario;

    public WsusTests(Scenario scenario)
    {
      this.scenario = scenario;
    }

    /// <summary>
    /// Searches all nesting levels. Single throws when no group or more than one group has the
    /// name, so a duplicate name fails the test.
    /// </summary>
    private static XElement Group(XElement server, string name)
    {
      return server.Descendants("Group").Single(g => (string)g.Attribute("Name") == name);
    }

    /// <summary>
    /// Looks only at direct Update children and returns null when the id is absent; the cleanup
    /// test relies on that null to check that U4 was deleted.
    /// </summary>
    private static XElement Update(XElement server, string id)
    {
      return server.Elements("Update").SingleOrDefault(u => (string)u.Attribute("Id") == id);
    }

    private static string[] Members(XElement group)
    {
      return group.Elements("Member").Select(m => (string)m.Attribute("Computer")).ToArray();
    }

    [Fact]
    public void GroupConfigBuildsTheLayoutUnderSystemAndEmptiesGroupsItNoLongerHas()
    {
      XElement server = scenario.AfterCommands;
      // Last, because the existing group Old stays under System and So1 follows it.
      Assert.Equal("So1", (string)Group(server, "System").Elements("Group").Last().Attribute("Name"));
      Assert.Equal("Acme", (string)Group(server, "So1").Element("Group").Attribute("Name"));
      // The folder level is named customer%folder, here Acme%Servers.
      Assert.Equal("Acme%Servers", (string)Group(server, "Acme").Element("Group").Attribute("Name"));
      Assert.Equal(new[] { "pc-1" }, Members(Group(server, "Acme%Servers")));
      Assert.Equal(new[] { "pc-2" }, Members(Group(server, "Acme")));
      // A group the layout lacks keeps existing but loses its computers.
      Assert.Empty(Members(Group(server, "Old")));
    }

    [Fact]
    public void ApprovalListApprovesPerGroupAcceptsTheLicenceAndDeclines()
    {
      XElement server = scenario.AfterCommands;
      // An approval's Group attribute holds the group's Id, not its name.
      string servers = (string)Group(server, "Acme%Servers").Attribute("Id");
      XElement install = Update(server, U1).Element("Approval");
      Assert.Equal(new[] { servers, "Install" }, new[] { (string)install.Attribute("Group"), (string)install.Attribute("Action") });
      // The stored deadline is read as UTC and converted back to local time, so it must equal the
      // local 2030-01-02 03:04:05 that was sent.
      Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5), DateTime.Parse((string)install.Attribute("Deadline"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).ToLocalTime());
      Assert.Equal("true", (string)Update(server, U1).Attribute("LicenseAccepted"));
      // The approval for a group the server lacks is skipped; the other one of U2 still goes in.
      Assert.Equal(new[] { "Uninstall" }, Update(server, U2).Elements("Approval").Select(a => (string)a.Attribute("Action")).ToArray());
      Assert.Equal("true", (string)Update(server, U5).Attribute("Declined"));
    }

    [Fact]
    public void ServerConfigCommandAppliesTheSettingsToTheServer()
    {
      XElement server = scenario.AfterCommands;
      XElement configuration = server.Element("Configuration");
      // Targeting moves from Client to Server, and HostBinariesOnMicrosoftUpdate goes from true to
      // false in line with DownloadFromMicrosoftUpdate=false.
      Assert.Equal("Server", (string)configuration.Attribute("TargetingMode"));
      Assert.Equal("false", (string)configuration.Attribute("HostBinariesOnMicrosoftUpdate"));
      Assert.Equal("true", (string)configuration.Attribute("DownloadExpressPackages"));
      Assert.Equal("false", (string)configuration.Attribute("AllUpdateLanguagesEnabled"));
      Assert.Equal(new[] { "de" }, configuration.Elements("Language").Select(l => (string)l).ToArray());
      XElement subscription = server.Element("Subscription");
      // Only P2 remains, because P1 was sent as off and P2 as on.
      Assert.Equal(new[] { P2 }, subscription.Elements("Category").Select(c => (string)c.Attribute("Id")).ToArray());
      Assert.Equal(new[] { C1 }, subscription.Elements("Classification").Select(c => (string)c.Attribute("Id")).ToArray());
      Assert.Equal("true", (string)subscription.Attribute("SynchronizeAutomatically"));
      Assert.Equal("4", (string)subscription.Attribute("SynchronizationsPerDay"));
      // 03:00:00 local time today, converted to UTC. For example, at UTC+2 the expected TimeOfDay
      // is 01:00:00.
      Assert.Equal((DateTime.Today + new TimeSpan(3, 0, 0)).ToUniversalTime().TimeOfDay, TimeSpan.Parse((string)subscription.Attribute("TimeOfDay"), CultureInfo.InvariantCulture));
    }

    [Fact]
    public void PatchDiscoverySubmitsTheServersUpdatesAndWhoNeedsThemAsCimTables()
    {
      // The angle brackets select the exact table name, so the devicesneeding submission does not
      // match.
      string patches = scenario.Received("AssetDiscoJobSubmit").First(c => c.Contains(">wsus_server_patch<"));
      foreach (string id in new[] { U1, U2, U3, U4, U5 })
      {
        Assert.Contains(id, patches);
      }
      Assert.Contains("Security update one", patches);
      // The language code de is submitted as its name, German.
      Assert.Contains("German", patches);
      string needed = scenario.Received("AssetDiscoJobSubmit").First(c => c.Contains("wsus_server_patch_devicesneeding"));
      // U1's row lists both computers that have not installed it (pc-1 NotInstalled, pc-2
      // Downloaded), in either order. U2 is Installed on pc-1, so it does not appear.
      Assert.Matches(U1 + "</string>\\s*<string>(pc-1,pc-2|pc-2,pc-1)</string>", needed);
      Assert.DoesNotContain(U2, needed);
    }

    [Fact]
    public void CleanupTaskRunsTheCleanupAndSubmitsProgressAndItsResult()
    {
      // Task id 7001 keeps this run's submissions apart from the busy-server test's 7002.
      scenario.Agent.Cleanup(7001);
      string[] results = WaitFor(7001, RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED);
      // The final result joins the counters with the $$$$$ separator in alphabetical order of
      // their labels.
      Assert.Contains("Disk Space Freed = 2300 $$$$$Expired Updates Declined = 1 $$$$$Obsolete Computers Deleted = 1 $$$$$Obsolete Updates Deleted = 2 $$$$$Superseded Updates Declined = 1 $$$$$Updates Compressed = 1", results.Last());
      Assert.Contains(results, r => r.Contains("Obsolete computers deleted: 1"));
      XElement server = XElement.Load(scenario.UpdateServerFile);
      Assert.DoesNotContain(server.Elements("Computer"), c => (string)c.Attribute("Id") == "pc-old");
      Assert.Null(Update(server, U4));
      Assert.Equal("true", (string)Update(server, U3).Attribute("Declined"));
    }

    [Fact]
    public void CleanupTaskOnABusyServerSubmitsAFailureAndLeavesTheServerAlone()
    {
      XElement server = XElement.Load(scenario.UpdateServerFile);
      // Sets Busy on the live file; the finally block restores Ready, so tests that run afterwards
      // still see a ready server.
      server.SetAttributeValue("State", "Busy");
      server.Save(scenario.UpdateServerFile);
      try
      {
        scenario.Agent.Cleanup(7002);
        Assert.Contains("WSUS server is not ready for cleanup(Busy).", WaitFor(7002, RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_FAILED).Last());
        // An unchanged Update count shows the cleanup deleted nothing.
        Assert.Equal(server.Elements("Update").Count(), XElement.Load(scenario.UpdateServerFile).Elements("Update").Count());
      }
      finally
      {
        server.SetAttributeValue("State", "Ready");
        server.Save(scenario.UpdateServerFile);
      }
    }

    [Fact]
    public void ApprovalFileApprovesEveryPatchItListsBackToBack()
    {
      const string U6 = "11111111-0000-0000-0000-000000000006";
      const string U7 = "11111111-0000-0000-0000-000000000007";
      XElement server = XElement.Load(scenario.UpdateServerFile);
      // Adds U6 and U7 to the live file so the approvals have updates to land on and be checked
      // against.
      foreach (string id in new[] { U6, U7 })
      {
        server.Add(new XElement("Update", new XAttribute("Id", id), new XAttribute("Title", "Update " + id), new XAttribute("ArrivalDate", "2024-04-04T00:00:00Z")));
      }
      server.Save(scenario.UpdateServerFile);
      string file = Path.Combine(scenario.DataFolder, "files", "wsus", "approvals.xml.gz");
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      // Disposing the GZipStream flushes and closes the file before the agent is told to fetch it.
      using (var gzip = new GZipStream(File.Create(file), CompressionMode.Compress))
      {
        // Both patches go to group Acme, which the group config created.
        byte[] xml = System.Text.Encoding.UTF8.GetBytes("<Approvals><Patch id='" + U6 + "'><Group name='Acme' approval='Install' /></Patch>" +
          "<Patch id='" + U7 + "'><Group name='Acme' approval='Install' /></Patch></Approvals>");
        gzip.Write(xml, 0, xml.Length);
      }

      scenario.Agent.ReceiveApprovalFile("wsus/approvals.xml.gz");
      DateTime limit = DateTime.Now.AddMinutes(3);
      // The do-while sleeps before the first load, giving the agent a second before the first
      // check, then waits until both updates have an approval or three minutes pass.
      do
      {
        Thread.Sleep(1000);
        server = XElement.Load(scenario.UpdateServerFile);
      }
      while ((Update(server, U6).Element("Approval") == null || Update(server, U7).Element("Approval") == null) && DateTime.Now < limit);
      Assert.Equal("Install", (string)Update(server, U6).Element("Approval").Attribute("Action"));
      Assert.Equal("Install", (string)Update(server, U7).Element("Approval").Attribute("Action"));
    }

    /// <summary>
    /// The task results for that task the management server received, once one has that status.
    /// </summary>
    private string[] WaitFor(int taskId, string status)
    {
      // Polls every 500 ms for up to one minute.
      DateTime limit = DateTime.Now.AddMinutes(1);
      string[] results;
      do
      {
        Thread.Sleep(500);
        // Matching ">id<" requires the task id as a whole element text, so 7001 cannot match
        // inside a longer number.
        results = scenario.Received("RemoteExecutionTaskSubmit").Where(r => r.Contains(">" + taskId + "<")).ToArray();
      }
      while (!results.Any(r => r.Contains("<Status>" + status + "</Status>")) && DateTime.Now < limit);
      return results;
    }

    private static void CopyFolder(string source, string target)
    {
      foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
      {
        // The relative part comes from trimming source's trailing separator and skipping one more
        // character. For example, source C:\a\ and file C:\a\x\y.dll give x\y.dll.
        string copy = Path.Combine(target, file.Substring(source.TrimEnd(Path.DirectorySeparatorChar).Length + 1));
        Directory.CreateDirectory(Path.GetDirectoryName(copy));
        // File.Copy without overwrite throws if the target exists; both targets are fresh folders
        // under Root.
        File.Copy(file, copy);
      }
    }
  }
}

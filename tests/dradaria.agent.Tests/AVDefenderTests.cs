/*
 * Runs the AV defender bridge process and the agent code around it against temporary folders,
 * checking the bridge's request protocol end to end, plus the event record store, event file
 * ordering and scan log summary on their own. Each test gets a fresh folder under the temp path
 * that Dispose deletes. Tests that start the bridge reach it through the shared
 * AVDefenderTasksManager proxy, wait until it answers, then ask it to exit and kill it in finally
 * if it still runs. The profile test lets the tasks manager start the bridge and cleans the
 * agent's own state folders itself; process lookup reads /proc.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using dradaria.agent.AVDefender.AVDefenderEventServer;
using dradaria.agent.AVDefenderMaintenance;
using dradaria.agent.AVDefenderMaintenance.ScanManagement;
using dradaria.agent.AVDefenderUtil;
using dradaria.agent.AVDefenderUtil.ServerWorkResults;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using log4net;
using Newtonsoft.Json;
using Xunit;

namespace dradaria.agent.Tests
{
  public class AVDefenderTests : IDisposable
  {
    private static readonly ILog Log = LogManager.GetLogger(typeof(AVDefenderTests));
    /// <summary>
    /// A GUID per test instance keeps runs from sharing files; the constructor creates the folder
    /// and Dispose removes it with everything inside.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "avd-" + Guid.NewGuid().ToString("N"));

    public AVDefenderTests()
    {
      Directory.CreateDirectory(_root);
    }

    public void Dispose()
    {
      Directory.Delete(_root, true);
    }

    /// <summary>
    /// The bridge laid out as installed: root\Agent\bin, events in root\Tools.
    /// </summary>
    private string InstallBridge()
    {
      string bin = Path.Combine(_root, "Agent", "bin");
      Directory.CreateDirectory(bin);
      // Copies the bridge and the files shipped beside it from the test output folder; a file
      // missing there makes File.Copy throw before any bridge starts.
      foreach (string name in new[] { "AVDefenderBridge.exe", "AVDefenderLog4netServer.config", "AVDefenderUtil.dll", "EpagEngineStandIn.dll", "log4net.dll", "Newtonsoft.Json.dll" })
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(bin, name));
      return Path.Combine(bin, "AVDefenderBridge.exe");
    }

    private static Process RunBridge(string exe, string arguments)
    {
      // With UseShellExecute off the executable starts directly, so the returned Process can be
      // waited on and its exit code read.
      return Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false });
    }

    /// <summary>
    /// The agent's proxy of the bridge, once the bridge answers.
    /// </summary>
    private static IAvDefenderEvents WaitForBridge()
    {
      var bridge = AVDefenderTasksManager.Instance.Bridge;
      // Retries every 500 ms: the filter lets failures 0 through 59 pass, so after about 30
      // seconds the failure at i = 60 propagates and fails the test.
      for (int i = 0; ; i++)
      {
        try { bridge.GetLastUpdateStatus(Request("LAST_UPDATE_STATUS")); return bridge; }
        catch (Exception) when (i < 60) { Thread.Sleep(500); }
      }
    }

    private static void ExitBridge(IAvDefenderEvents bridge, Process bridgeProcess)
    {
      try
      {
        bridge.ExitServer(Request("EXIT"));
      }
      catch (System.Runtime.Remoting.RemotingException)
      {
        // The bridge may end before its reply to the exit request is read.
      }
      // A bridge still running 20 seconds after the exit request fails the test here; the caller's
      // finally block then kills it.
      Assert.True(bridgeProcess.WaitForExit(20000));
    }

    /// <summary>
    /// The processes whose command line, its arguments joined by spaces, holds the given text.
    /// </summary>
    private static Process[] ProcessesRunning(string commandLine)
    {
      // Each process folder's cmdline holds the arguments separated by NUL bytes; turning them
      // into spaces lets "exe Agent Managed" match the text "exe\0Agent\0Managed\0" as a
      // substring. Folders whose cmdline cannot be read count as no match.
      return Directory.GetDirectories("/proc").Where(dir =>
      {
        try { return File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ').Contains(commandLine); }
        catch (IOException) { return false; }
      }).Select(dir => Process.GetProcessById(int.Parse(Path.GetFileName(dir)))).ToArray();
    }

    private static AVDefenderRequestWorkItem Request(string type)
    {
      // Every request goes out with the shared communication key; only the wrong-key check
      // replaces it.
      return new AVDefenderRequestWorkItem { CommunicationKey = AVDefenderConstants.COMMUNICATION_KEY, Type = type, LogLevel = 5 };
    }

    private string WritePolicy(string json)
    {
      string file = Path.Combine(_root, Guid.NewGuid().ToString("N") + ".json");
      File.WriteAllText(file, json);
      return file;
    }

    /// <summary>
    /// A signature folder (returned) and a scan folder holding bad.txt, which matches it.
    /// </summary>
    private string WriteSignaturesAndInfectedFile(out string scan)
    {
      string sigs = Directory.CreateDirectory(Path.Combine(_root, "sigs")).FullName;
      scan = Directory.CreateDirectory(Path.Combine(_root, "scan")).FullName;
      // main.sig holds one signature line, which is why the product status later reports one
      // signature; bad.txt holds that text between other words, so the scan must match it as a
      // substring.
      File.WriteAllText(Path.Combine(sigs, "main.sig"), "AVD-TEST-SIGNATURE-0815\n");
      File.WriteAllText(Path.Combine(scan, "bad.txt"), "payload AVD-TEST-SIGNATURE-0815 here");
      return sigs;
    }

    [Fact]
    public void BridgeServesTheAgentOverIpc()
    {
      string exe = InstallBridge();
      string scan, sigs = WriteSignaturesAndInfectedFile(out scan);
      // good.txt gives the scan a clean file beside bad.txt, so the scan log later counts 2
      // scanned and 1 infected.
      File.WriteAllText(Path.Combine(scan, "good.txt"), "clean");
      // av 1 and fw 0 reappear below as the enabled and disabled features of the product status.
      string policy = WritePolicy(JsonConvert.SerializeObject(new
      {
        name = "EndpointSettings",
        modules = new { av = 1, fw = 0 },
        update = new { source = sigs },
        scan = new { name = "Quick Scan", paths = new[] { scan } }
      }));

      // These arguments are the ones the profile test finds on the bridge that the tasks manager
      // launches.
      Process bridgeProcess = RunBridge(exe, "Agent Managed");
      try
      {
        var bridge = WaitForBridge();

        var wrongKey = Request("PRODUCT_STATUS");
        wrongKey.CommunicationKey = "other";
        // A request with any other key comes back as a failed result rather than an exception.
        Assert.False(bridge.GetProductStatus(wrongKey).ServerWorkRequestSucceeded);

        var add = Request("POLICY_STATUS");
        add.PolicyFullNameFileLocation = policy;
        add.PolicyName = "EndpointSettings";
        add.PolicyTimeOut = 60000;
        // AddPolicy returns once the policy run ends; by then the scan has already removed the
        // infected bad.txt from the scan folder.
        ServerWorkResult applied = bridge.AddPolicy(add);
        Assert.True(applied.ServerWorkRequestSucceeded, applied.WorkResultError);
        Assert.Equal("Policy run stopped/succeeded", applied.WorkResultDescription);
        Assert.False(File.Exists(Path.Combine(scan, "bad.txt")));

        var appliedPolicy = Request("APPLIED_POLICY");
        appliedPolicy.StringToBeMachedInBitdefenderEvent = "EndpointSettings";
        Assert.Contains("Quick Scan", bridge.GetAppliedPolicy(appliedPolicy).WorkResultDataAsJSONString);

        ServerWorkResult status = bridge.GetProductStatus(Request("PRODUCT_STATUS"));
        var productStatus = JsonConvert.DeserializeObject<AVDefenderUtil.ProductStatsuEvent.ProductStatus>(status.WorkResultDataAsJSONString);
        Assert.Equal(1, productStatus.Locations.Antivirus.SignaturesNumber);
        Assert.True(productStatus.Features.Single(f => f.Name == "av").Enabled);
        Assert.False(productStatus.Features.Single(f => f.Name == "fw").Enabled);
        // An update error code of 0 is expected because the policy's update source is the
        // signature folder written above.
        Assert.Equal(0, AVDefenderEventsProcessor.Instance.ParseUpdateEvent(bridge.GetLastUpdateStatus(Request("LAST_UPDATE_STATUS")).WorkResultDataAsJSONString).error_code);

        // The single infection yields exactly one quarantine record and one malware record; the
        // quarantine record's message names bad.txt's full path and the signature text as its
        // threat.
        ArrayList quarantine = bridge.GetEventItems(Request("QUARANTINE_EVENTS")).AvDefenderEvents;
        var record = (AVDefenderEvent)Assert.Single(quarantine);
        QuarantineItem item = AVDefenderEventsProcessor.Instance.ParseQuarantineEventFromJSON(record.EventMessage).Items.Single();
        Assert.Equal(Path.Combine(scan, "bad.txt"), item.Path);
        Assert.Equal("AVD-TEST-SIGNATURE-0815", item.Threat);
        Assert.Single(bridge.GetEventItems(Request("MALWARE_EVENTS")).AvDefenderEvents);

        // The scan log event only points at a log file; ScanLogProcessor reads it, writes an HTML
        // report whose path comes back through html, and the test deletes that report after
        // reading it.
        var scanLog = (AVDefenderEvent)Assert.Single(bridge.GetEventItems(Request("SCAN_LOG")).AvDefenderEvents);
        var scanLogEvent = JsonConvert.DeserializeObject<ScanLogEvent>(scanLog.EventMessage);
        string html;
        ShortSummary summary = new ScanLogProcessor().GetScanResults(scanLogEvent.Logfilepath, out html, true);
        Assert.Equal(2, summary.scanned);
        Assert.Equal(1, summary.infected);
        string report = File.ReadAllText(html);
        File.Delete(html);
        Assert.Contains("AVD-TEST-SIGNATURE-0815", report);

        // Records are deleted by their TimeInTicks; deleting the same id a second time matches
        // nothing and reports failure.
        var delete = Request("DELETE_SUBMITTED_QUAR_EVENTS");
        delete.SubmittedEventIDs = record.TimeInTicks;
        Assert.True(bridge.DeletePersistedEvents(delete).ServerWorkRequestSucceeded);
        Assert.Empty(bridge.GetEventItems(Request("QUARANTINE_EVENTS")).AvDefenderEvents);
        Assert.False(bridge.DeletePersistedEvents(delete).ServerWorkRequestSucceeded);

        ExitBridge(bridge, bridgeProcess);
      }
      finally
      {
        if (!bridgeProcess.HasExited)
          bridgeProcess.Kill();
      }
    }

    [Fact]
    public void ServersProfileWaitsForTheInstalledProductThenBecomesTheBridgesPolicyAndService901ReportsItsEventsOnceAndTheBridgeDown()
    {
      // The bridge in the test output folder, not an InstallBridge copy: the assertions below find
      // the process the tasks manager starts by this path.
      string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AVDefenderBridge.exe");
      string scan, sigs = WriteSignaturesAndInfectedFile(out scan);
      string policy = JsonConvert.SerializeObject(new { name = "EndpointSettings", update = new { source = sigs }, scan = new { name = "Quick Scan", paths = new[] { scan } } });
      // A background thread, so a hang cannot keep the test process alive; the test ends it with
      // Abort below.
      var tasksManager = new Thread(() => AVDefenderTasksManager.Instance.Start(true)) { IsBackground = true };
      try
      {
        // Applying the profile and update server only stores them while no bridge runs: the
        // profile is not yet marked applied and no bridge process exists.
        AVDefenderTasksManager.Instance.ApplyProfile(new[] { new T_Config { key1 = "ProfileName", values = new[] { "EndpointSettings" } }, new T_Config { key1 = "Profile", values = new[] { policy } } });
        AVDefenderTasksManager.Instance.ApplyUpdateServer(new[] { new T_Config { key1 = "UpdateServer", values = new[] { sigs } } });
        Assert.Equal(policy, AVDefenderConfig.Instance.TConfigProfile.values[0]);
        Assert.False(AVDefenderConfig.Instance.IsProfileApplied);
        Assert.Empty(ProcessesRunning(exe));

        tasksManager.Start();
        var bridge = WaitForBridge();
        // Exactly one bridge with the managed arguments must have been launched by the tasks
        // manager.
        Process bridgeProcess = Assert.Single(ProcessesRunning(exe + " Agent Managed"));
        // Polls up to 120 times at 500 ms, about a minute, for the stored update server to reach
        // the bridge.
        for (int i = 0; bridge.GetServerAddress(Request("SERVER_ADDRESS")).WorkResultDataAsJSONString != sigs; i++)
        {
          Assert.True(i < 120, "The stored update server did not reach the bridge.");
          Thread.Sleep(500);
        }
        var appliedPolicy = Request("APPLIED_POLICY");
        appliedPolicy.StringToBeMachedInBitdefenderEvent = "EndpointSettings";
        // The bridge hands back the stored profile JSON unchanged, so it equals the serialized
        // policy string exactly.
        Assert.Equal(policy, bridge.GetAppliedPolicy(appliedPolicy).WorkResultDataAsJSONString);

        NBaseModule service = InstanceFactory.GetInstanceOfClass("AVDefenderModule.dll", "dradaria.agent.AVDefenderModule.AVDefenderEventsService");
        // The results follow the listed detection types: malware and quarantine events, both
        // naming bad.txt, then the scan log line.
        var task = new Hashtable { { "TaskID", "901" }, { "Detection_Type_List", "MALWARE_EVENTS,QUARANTINE_EVENTS,SCAN_LOG" },
          { "Failed_Actions_List", "" }, { "Warning_Actions_List", "" }, { "Normal_Actions_List", "2" } };
        T_Data[] events = service.Execute(new DTORequest(task)).getVeritasDiscoJobResult();
        Assert.Equal(3, events.Length);
        Assert.All(events.Take(2), e => Assert.Contains(e.Cooked, c => c.CookedData == Path.Combine(scan, "bad.txt")));
        // Here the scan folder holds only bad.txt, so the summary reads 1 scanned, unlike the 2 of
        // the first test, which adds good.txt.
        Assert.Contains(events[2].Cooked, c => c.CookedData.StartsWith("Scanned: 1, infected: 1"));
        // A second run returns nothing, because events already reported are not reported again.
        Assert.Empty(service.Execute(new DTORequest(task)).getVeritasDiscoJobResult());

        // With the tasks manager stopped and the bridge gone, the service cannot reach it and
        // answers with an error message starting with code 201.
        tasksManager.Abort();
        Assert.True(tasksManager.Join(20000));
        ExitBridge(bridge, bridgeProcess);
        Assert.StartsWith("201 ", service.Execute(new DTORequest(task)).getErrorMessage());
      }
      finally
      {
        if (tasksManager.IsAlive)
          tasksManager.Abort();
        // Kills any bridge started from this path, then deletes the agent's events, policies,
        // applied policy and engine folders, which lie outside _root, so Dispose does not remove
        // them and later tests would see them.
        foreach (Process bridgeProcess in ProcessesRunning(exe))
          bridgeProcess.Kill();
        foreach (string state in new[] { AVDefenderIOUtil.Instance.AVDefenderEventsDirectory(), AVDefenderIOUtil.Instance.AVDefenderPoliciesDirectory(), AVDefenderIOUtil.Instance.AVDefenderAppliedPolicy(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EpagEngine") })
          if (Directory.Exists(state))
            Directory.Delete(state, true);
      }
    }

    [Fact]
    public void ProbeExitsZeroForAGoodPolicyAndMinusOneForABadOne()
    {
      string exe = InstallBridge();
      // Backslashes are doubled so a Windows root path stays a valid JSON string; the good policy
      // has a name and an existing update source folder, the bad one has neither.
      string good = WritePolicy("{\"name\":\"UpdateServer\",\"update\":{\"source\":\"" + _root.Replace("\\", "\\\\") + "\"}}");
      string bad = WritePolicy("{\"update\":{}}");

      Process probe = RunBridge(exe, "Probe " + good);
      Assert.True(probe.WaitForExit(60000));
      Assert.Equal(0, probe.ExitCode);

      probe = RunBridge(exe, "Probe " + bad);
      Assert.True(probe.WaitForExit(60000));
      // Masked to the low byte: an exit of -1 reads as 255 where exit codes are 8 bits wide and as
      // -1 elsewhere, and both give 255 here.
      Assert.Equal(255, probe.ExitCode & 0xFF);
    }

    [Fact]
    public void RecordStoreAppendsReadsAndDeletesById()
    {
      string file = Path.Combine(_root, "QUARANTINE_EVENTS.xml");
      // A file that does not exist yet reads as no records; the first add creates it.
      Assert.Empty(AVDefenderIOUtil.Instance.GetRecords(file, Log));
      foreach (string ticks in new[] { "100", "200", "300" })
        AVDefenderIOUtil.Instance.CreateFileIfRequiredAndAddRecord(new AVDefenderEvent { TimeInTicks = ticks, EventType = "501", Name = "n" + ticks, EventMessage = "{\"items\":[]}" }, file, Log);

      // Ids 100 and 300 both match, so the call returns true.
      Assert.True(AVDefenderIOUtil.Instance.DeleteRecords(file, new[] { "100", "300" }, Log));
      var left = (AVDefenderEvent)Assert.Single(AVDefenderIOUtil.Instance.GetRecords(file, Log));
      Assert.Equal("200", left.TimeInTicks);
      Assert.Equal("n200", left.Name);
      Assert.Equal("{\"items\":[]}", left.EventMessage);
      // False because 999 matches nothing, yet 200 is still removed, as the empty read after it
      // shows.
      Assert.False(AVDefenderIOUtil.Instance.DeleteRecords(file, new[] { "200", "999" }, Log));
      Assert.Empty(AVDefenderIOUtil.Instance.GetRecords(file, Log));
    }

    [Fact]
    public void NewestEventIsTheLatestRecordOfTheLastWrittenFile()
    {
      // This is the agent's real events directory, so a unique prefix keeps other files out of the
      // lookups and finally deletes both files.
      string directory = AVDefenderIOUtil.Instance.AVDefenderEventsDirectory();
      string prefix = "AVDTEST" + Guid.NewGuid().ToString("N");
      string older = Path.Combine(directory, prefix + "_A.xml");
      string newer = Path.Combine(directory, prefix + "_B.xml");
      try
      {
        foreach (string ticks in new[] { "900", "950" })
          AVDefenderIOUtil.Instance.CreateFileIfRequiredAndAddRecord(new AVDefenderEvent { TimeInTicks = ticks, EventType = "201", Name = "a", EventMessage = "old" + ticks }, older, Log);
        foreach (string ticks in new[] { "20", "10" })
          AVDefenderIOUtil.Instance.CreateFileIfRequiredAndAddRecord(new AVDefenderEvent { TimeInTicks = ticks, EventType = "201", Name = "b", EventMessage = "new" + ticks }, newer, Log);
        // Files are ordered by last write time; moving A five minutes back keeps the order from
        // hanging on both files being written within the same instant.
        File.SetLastWriteTime(older, DateTime.Now.AddMinutes(-5));

        // new20 is both the first record written to B and the one with the most ticks.
        Assert.Equal("new20", AVDefenderServiceUtil.Instance.GeTheNewestEventFile(prefix + "*", Log).EventMessage);
        // Files come newest first and each file's records keep the order they were written in, not
        // their ticks: new20 before new10, old900 before old950.
        Assert.Equal(new[] { "new20", "new10", "old900", "old950" },
          AVDefenderServiceUtil.Instance.GeEventsFromFileS(prefix + "*", Log).Cast<AVDefenderEvent>().Select(e => e.EventMessage));
        // A pattern that matches no file gives null rather than throwing.
        Assert.Null(AVDefenderServiceUtil.Instance.GeTheNewestEventFile(prefix + "_none*", Log));
      }
      finally
      {
        File.Delete(older);
        File.Delete(newer);
      }
    }

    [Fact]
    public void ScanLogSummaryAddsArchivesPackedAndTypeCountsAndEncodesLogText()
    {
      string log = Path.Combine(_root, "scan-" + Guid.NewGuid().ToString("N") + ".xml");
      // The session name carries a GUID so it differs on every run.
      File.WriteAllText(log,
        "<ScanSession name=\"Full Scan " + Guid.NewGuid().ToString("N") + "\" originalPath=\"C:\\logs\" creationDate=\"2024-01-02\">" +
        "<ScanSettings><ScanPaths><Path>C:\\</Path></ScanPaths><ExcludedPaths/><ExcludedExtensions><Ext>iso</Ext></ExcludedExtensions></ScanSettings>" +
        "<ScanSummary scannedArchives=\"10\" scannedPacked=\"5\" duration=\"4500\">" +
        "<TypeSummary type=\"1\" scanned=\"100\" infected=\"0\"/>" +
        "<TypeSummary type=\"2\" scanned=\"20\" infected=\"2\" suspicious=\"1\" disinfected=\"1\"/></ScanSummary>" +
        "<ScanDetails><UnresolvedDetails><Item path=\"C:\\&lt;odd&gt;.exe\" threatName=\"Trojan.X\" finalStatus=\"Ignored\"/></UnresolvedDetails><ResolvedDetails/>" +
        "<NotScannedDetails skipped=\"3\" ioerrors=\"1\" archiveBombs=\"0\" passwordProtected=\"2\"/></ScanDetails></ScanSession>");

      string html;
      ShortSummary summary = new ScanLogProcessor().GetScanResults(log, out html, true);

      // scanned adds the type counts to the archive and packed counts, 100 + 20 + 10 + 5 = 135;
      // infected, suspicious and disinfected come from the type summaries, where only type 2 has
      // any.
      Assert.Equal(135, summary.scanned);
      Assert.Equal(2, summary.infected);
      Assert.Equal(1, summary.suspicious);
      Assert.Equal(1, summary.disinfected);
      // TimeTaken is the duration attribute as written.
      Assert.Equal(4500, summary.TimeTaken);
      string report = File.ReadAllText(html);
      File.Delete(html);
      Assert.Contains("Files per second: 33", report);
      Assert.Contains("Infected Processes: 2", report);
      Assert.Contains("Password-protected items: 2", report);
      // The XML reader decodes the item path to C:\<odd>.exe, so finding the entities here shows
      // the report encodes it again.
      Assert.Contains("C:\\&lt;odd&gt;.exe", report);
    }

    [Fact]
    public void BridgeFindsNoAppliedPolicyForANameThatNoPolicyHolds()
    {
      string exe = InstallBridge();
      string scan, sigs = WriteSignaturesAndInfectedFile(out scan);
      string policy = WritePolicy(JsonConvert.SerializeObject(new { name = "EndpointSettings", update = new { source = sigs }, scan = new { name = "Quick Scan", paths = new[] { scan } } }));

      Process bridgeProcess = RunBridge(exe, "Agent Managed");
      try
      {
        var bridge = WaitForBridge();
        var add = Request("POLICY_STATUS");
        add.PolicyFullNameFileLocation = policy;
        add.PolicyName = "EndpointSettings";
        add.PolicyTimeOut = 60000;
        Assert.True(bridge.AddPolicy(add).ServerWorkRequestSucceeded);

        var appliedPolicy = Request("APPLIED_POLICY");
        appliedPolicy.StringToBeMachedInBitdefenderEvent = "OfficeSettings";
        // The only applied policy is named EndpointSettings, so a lookup for another name reports
        // failure instead of returning some policy.
        Assert.False(bridge.GetAppliedPolicy(appliedPolicy).ServerWorkRequestSucceeded);

        ExitBridge(bridge, bridgeProcess);
      }
      finally
      {
        if (!bridgeProcess.HasExited)
          bridgeProcess.Kill();
      }
    }
  }
}

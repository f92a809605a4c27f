/*
 * Runs three monitoring modules through InstanceFactory with hashtable task parameters and checks
 * the cooked key/value pairs they return, either against the running machine or against data the
 * test writes. Each test instance gets its own temp folder. Environment variables point the event
 * log store, the update catalog and the service-state file there, and Dispose restores the
 * variables and deletes the folder. Some tests read /proc/meminfo and start /bin/sh or sleep, so
 * they assume a Unix-like host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using Xunit;

namespace dradaria.agent.Tests
{
  /// <summary>
  /// The tests point the event log store, the update catalog and the service state at their own folder through
  /// environment variables, so they run alone.
  /// </summary>
  [CollectionDefinition("MonitoringModules", DisableParallelization = true)]
  public class MonitoringModulesCollection
  {
  }

  [Collection("MonitoringModules")]
  public class MonitoringModulesTests : IDisposable
  {
    /// <summary>
    /// Full class names that InstanceFactory loads from the dll given with them.
    /// </summary>
    private const string LocalResource = "dradaria.agent.module.LocalResourceModule.LocalResource";
    private const string PatchMonitor = "dradaria.agent.module.PatchMonitoringModule.NewPatchMonitor";
    private const string WinEventLog = "dradaria.agent.module.WinEventLogModule.WinEventLog";

    /// <summary>
    /// xUnit constructs a new instance for each test, so each test gets a fresh folder, event log
    /// store and catalog path.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "monitoring-tests-" + Guid.NewGuid().ToString("N"));
    private readonly Dictionary<string, string> _savedVariables = new Dictionary<string, string>();

    public MonitoringModulesTests()
    {
      Directory.CreateDirectory(_dir);
      SetVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(_dir, "eventlog"));
      SetVariable("WUA_CATALOG_FILE", Path.Combine(_dir, "catalog.xml"));
      SetVariable("SERVICE_CONTROL_STANDIN_DIR", _dir);
      // Seeds the service-state file with one pipe-separated entry, a running wuauserv service.
      File.WriteAllText(Path.Combine(_dir, "services.txt"), "wuauserv|Update service|Running|Automatic|Win32ShareProcess|||\n");
    }

    public void Dispose()
    {
      foreach (var saved in _savedVariables)
      {
        // A variable that was unset was saved as null, and setting it to null removes it again.
        Environment.SetEnvironmentVariable(saved.Key, saved.Value);
      }
      // The recursive delete also removes the event log store, which lives under _dir.
      Directory.Delete(_dir, true);
    }

    private void SetVariable(string name, string value)
    {
      // Records the value from before the change so Dispose can put it back.
      _savedVariables[name] = Environment.GetEnvironmentVariable(name);
      Environment.SetEnvironmentVariable(name, value);
    }

    private static T_Data[] Run(string dll, string className, params string[] parameters)
    {
      // TaskID 77 is always present, then parameters follow as name/value pairs, and a later pair
      // overrides an earlier key. For example, ("ServiceID", "111", "volume", "/") gives
      // TaskID=77, ServiceID=111, volume=/. An odd count throws on parameters[i + 1].
      var table = new Hashtable { { "TaskID", "77" } };
      for (int i = 0; i < parameters.Length; i += 2)
      {
        table[parameters[i]] = parameters[i + 1];
      }
      return Run(dll, className, table);
    }

    private static T_Data[] Run(string dll, string className, Hashtable table)
    {
      // Loads the named class from the dll, runs Execute once on the request and takes the T_Data
      // rows from getVeritasDiscoJobResult.
      DTOResponse response = InstanceFactory.GetInstanceOfClass(dll, className).Execute(new DTORequest(table));
      return response.getVeritasDiscoJobResult();
    }

    private static Dictionary<string, string> Cooked(T_Data data)
    {
      // ToDictionary throws on a repeated ScanDetail, so a module that emits a key twice fails the
      // test here.
      return data.Cooked.ToDictionary(c => c.ScanDetail, c => c.CookedData);
    }

    private static Process Start(string command)
    {
      // The command sits inside sh -c between double quotes, so it cannot contain a double quote
      // itself. A shell loop keeps running in that sh process, which makes the returned Process's
      // Id the busy one.
      return Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + command + "\"") { UseShellExecute = false });
    }

    [Fact]
    public void CpuServiceListsABusyProcessAmongTheTopFive()
    {
      using (Process busy = Start("while :; do :; done"))
      {
        try
        {
          // Checks less than a second apart share one sample: let the busy process run into a new one.
          System.Threading.Thread.Sleep(2000);
          // Service 111 yields CPU_USAGE and up to five TOP5_PID_PROCESS slots. A missing slot
          // maps to null, so fewer than five entries still let the check run.
          var cooked = Cooked(Run("LocalResourceModule.dll", LocalResource, "ServiceID", "111").Single());
          Assert.Contains(busy.Id.ToString(), Enumerable.Range(1, 5).Select(i => cooked.TryGetValue("TOP5_PID_PROCESS" + i, out var pid) ? pid : null));
          // The spinning process keeps usage above zero, hence the lower bound of 1.
          Assert.InRange(int.Parse(cooked["CPU_USAGE"]), 1, 100);
        }
        finally
        {
          busy.Kill();
        }
      }
    }

    [Fact]
    public void MemoryServiceReportsThisMachinesPhysicalMemory()
    {
      // Takes the second whitespace-separated field of the MemTotal line, so "MemTotal:  16303552
      // kB" gives "16303552". The module must report that exact string.
      string memTotal = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
      var cooked = Cooked(Run("LocalResourceModule.dll", LocalResource, "ServiceID", "112").Single());
      Assert.Equal(memTotal, cooked["MEMORY_PHYSICALTOTAL"]);
      Assert.True(cooked.ContainsKey("MEMORY_PROCESS1"));
    }

    [Fact]
    public void DiskServiceReportsTheVolumesFreeSpaceAndRejectsUnknownOrMissingVolumes()
    {
      var cooked = Cooked(Run("LocalResourceModule.dll", LocalResource, "ServiceID", "113", "volume", "/").Single());
      // Free bytes divided by 1024 gives KB. The ±65536 KB (64 MB) margin allows for free space
      // changing between the module's reading and this one.
      long freeKb = new DriveInfo("/").AvailableFreeSpace / 1024;
      Assert.InRange(long.Parse(cooked["DISK_FREE"]), freeKb - 65536, freeKb + 65536);
      // "Q:" is no volume here, so Error starts with five empty pipe fields and then code 205.
      // With no volume parameter at all, Error starts with code 102.
      Assert.StartsWith("|||||205 ", Cooked(Run("LocalResourceModule.dll", LocalResource, "ServiceID", "113", "volume", "Q:").Single())["Error"]);
      Assert.StartsWith("102 ", Cooked(Run("LocalResourceModule.dll", LocalResource, "ServiceID", "113").Single())["Error"]);
    }

    [Fact]
    public void ProcessServiceFindsAProcessByNameWithoutExeAndCase()
    {
      using (Process sleeper = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
      {
        try
        {
          // The module shares one process sample among checks less than a second apart.
          System.Threading.Thread.Sleep(1100);
          // The name is given quoted, in mixed case and with .EXE, and must still match.
          // PROCESS_PID lists PIDs separated by '?', so other sleep processes may appear alongside
          // this one.
          var found = Cooked(Run("LocalResourceModule.dll", LocalResource, "ServiceID", "118", "process_name", "\"Sleep.EXE\"").Single());
          Assert.Equal("1", found["PROCESS_STATUS"]);
          Assert.Contains(sleeper.Id.ToString(), found["PROCESS_PID"].Split('?'));
          var absent = Cooked(Run("LocalResourceModule.dll", LocalResource, "ServiceID", "118", "process_name", "no-such-process").Single());
          Assert.Equal("0", absent["PROCESS_STATUS"]);
          // An absent process yields just two cooked entries and no PID list.
          Assert.Equal(2, absent.Count);
        }
        finally
        {
          sleeper.Kill();
        }
      }
    }

    [Fact]
    public void PatchMonitoringCountsMissingUpdatesPerCategoryAndOnlyFilteredOnesByAge()
    {
      // Builds one catalog entry. LastDeploymentChangeTime is now minus daysOld in sortable "s"
      // format, and IsInstalled is written in lower case.
      string Update(string id, string title, string category, bool installed, int daysOld) =>
        "<Update UpdateID='" + id + "' Title='" + title + "' IsInstalled='" + installed.ToString().ToLower() + "' Type='Software' LastDeploymentChangeTime='" +
        DateTime.Now.AddDays(-daysOld).ToString("s") + "'><Description>" + title + "</Description><Category ID='" + category + "' Name='" + category + "' Type='UpdateClassification'/></Update>";
      File.WriteAllText(Environment.GetEnvironmentVariable("WUA_CATALOG_FILE"), "<UpdateCatalog>" +
        Update("a1", "old security", "Security Updates", false, 40) + Update("a2", "new critical", "Critical Updates", false, 3) +
        Update("a3", "old tool", "Tools", false, 50) + Update("a4", "installed security", "Security Updates", true, 90) + "</UpdateCatalog>");
      // The agent shares one search result between its clients for a while; a forced search takes this catalog.
      dradaria.agent.framework.WindowsUpdate.WindowsUpdate.Instance.Updates(dradaria.agent.framework.WindowsUpdate.WindowsUpdateClient.Agent, true);

      // Traced: the filter takes Security and Critical, and the missing ones among them are a1 (40
      // days) and a2 (3 days), giving 2. Per-category counts also cover Tools (a3), while
      // installed a4 is left out of the security count, giving 1 each. By age over 30 days only
      // filtered updates count: a1 is counted, but a3 (50 days, Tools) is not, giving 1.
      var cooked = Cooked(Run("PatchMonitoringModule.dll", PatchMonitor, "Patch_Type_List", "Security Updates,Critical Updates", "age_limit", "30").Single());
      Assert.Equal("2", cooked["PATCH_MISSING_COUNT"]);
      Assert.Equal("1", cooked["PATCH_MISSING_SECURITY_COUNT"]);
      Assert.Equal("1", cooked["PATCH_MISSING_TOOLS_COUNT"]);
      Assert.Equal("1", cooked["PATCH_BY_AGE_COUNT"]);
      Assert.Contains("old security", cooked["PATCH_MISSING_BY_AGE_DETAILS"]);

      // A non-numeric age_limit yields an Error that starts with code 201.
      var error = Cooked(Run("PatchMonitoringModule.dll", PatchMonitor, "Patch_Type_List", "Security Updates", "age_limit", "thirty").Single());
      Assert.StartsWith("201 ", error["Error"]);
    }

    private static void WriteEvent(string source, string message, EventLogEntryType type, int id)
    {
      // Sources write to the MonitorTests log. The store is new for each test, so sources are
      // created again each time.
      if (!EventLog.SourceExists(source))
      {
        EventLog.CreateEventSource(source, "MonitorTests");
      }
      EventLog.WriteEntry(source, message, type, id);
    }

    private static Hashtable EventLogTask(string lastRecord, params string[] filter)
    {
      // One log (Log.Size 1, index 0) named MonitorTests, with Error entries only, read from
      // LastRecord, at most 50 records per scan and IgnoreMinutesBefore 60. Filter pairs are added
      // or override keys, as in Run.
      var table = new Hashtable
      {
        { "TaskID", "78" }, { "Log.Size", "1" }, { "Log.0.LogName", "MonitorTests" }, { "Log.0.TypeList", "Error" },
        { "Log.0.LastRecord", lastRecord }, { "Rule", "And" }, { "MaximumRecordPerScan", "50" }, { "IgnoreMinutesBefore", "60" }
      };
      for (int i = 0; i < filter.Length; i += 2)
      {
        table[filter[i]] = filter[i + 1];
      }
      return table;
    }

    [Fact]
    public void WinEventLogReportsRepeatedEventsOnceWithTheirCountAndNotAgainAfterTheMark()
    {
      WriteEvent("MonitorTestApp", "disk failed once", EventLogEntryType.Error, 4001);
      WriteEvent("MonitorTestApp", "disk failed twice", EventLogEntryType.Error, 4001);
      WriteEvent("MonitorTestApp", "just a warning", EventLogEntryType.Warning, 4002);

      // Reading from 0, each reported event is an item with 13 cooked entries, and one item with
      // 12 entries carries the mark. The two 4001 errors fold into one event with duplicate count
      // 2, and the warning is not reported.
      T_Data[] first = Run("WinEventLogModule.dll", WinEventLog, EventLogTask("0"));
      var evt = Cooked(first.Single(d => d.Cooked.Length == 13));
      Assert.Equal("4001", evt["WEL_EVENTID"]);
      Assert.Equal("2", evt["WEL_DUPLICATE_COUNT"]);
      Assert.Equal("Error", evt["WEL_EVENTLOG_TYPE"]);
      string mark = Cooked(first.Single(d => d.Cooked.Length == 12))["WEL_LASTRECORD"];
      // The store is new, so three writes number records up to 3. The mark moves past the warning
      // even though the warning was not reported.
      Assert.Equal("3", mark);

      T_Data[] second = Run("WinEventLogModule.dll", WinEventLog, EventLogTask(mark));
      // Reading from the mark finds nothing new, so only the mark item comes back, unchanged.
      Assert.Equal(mark, Cooked(second.Single())["WEL_LASTRECORD"]);
    }

    [Theory]
    [InlineData("And", "1")]
    [InlineData("Or", "2")]
    public void WinEventLogFilterRuleCombinesIncludeCriteriaAndExclusionsAlwaysWin(string rule, string expectedEvents)
    {
      WriteEvent("MonitorTestApp", "kept", EventLogEntryType.Error, 5001);
      WriteEvent("MonitorTestOther", "other", EventLogEntryType.Error, 5002);
      WriteEvent("MonitorTestApp", "excluded", EventLogEntryType.Error, 5003);

      // Traced: the include range is 5000-5009, and the lower-case source filter still matches
      // MonitorTestApp. "And" needs both the range and the source, so only 5001 qualifies, since
      // 5003 is excluded: 1 event. "Or" needs either one, so 5001 and 5002 qualify: 2 events.
      T_Data[] data = Run("WinEventLogModule.dll", WinEventLog, EventLogTask("0", "Rule", rule, "IncludeList", "5000-5009",
        "SourceIncludeFilter", "monitortestapp", "ExcludeList", "5003"));
      Assert.Equal(expectedEvents, data.Count(d => d.Cooked.Length == 13).ToString());
      Assert.DoesNotContain(data, d => d.Cooked.Length == 13 && Cooked(d)["WEL_EVENTID"] == "5003");

      // A rule other than And or Or yields an Error that starts with code 102.
      Assert.StartsWith("102 ", Cooked(Run("WinEventLogModule.dll", WinEventLog, EventLogTask("0", "Rule", "Maybe")).Single())["Error"]);
    }
  }
}

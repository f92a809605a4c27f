/*
 * Runs policies built from catalog activities end to end. Amp assembles a policy document.
 * RunThroughAutomationManager has PolicyTests.ServePolicy serve it, starts it through
 * AutomationManager with the parameter values, waits for Done and parses the log's TaskOutput XML.
 * Each test then checks ExitCode, the files on disk and the console report. The constructor and
 * Dispose share one temporary root, which is also the logger folder and the AmpReader results
 * directory; Dispose restores that directory and deletes the root.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AutomationManager;
using dradaria.agent.framework;
using Microsoft.Win32;
using TorreDex;
using Xunit;

namespace dradaria.agent.Tests
{
  /// <summary>
  /// Activities of 007 doing their work through the scripts of the catalog (objects.xml), in policies
  /// run end to end through 003 AutomationManager and the management server stand-in.
  /// </summary>
  public class CatalogTests : IDisposable
  {
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own root under Temp, and
    /// Dispose removes it recursively.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "catalog-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read at field initialisation, before the constructor overwrites it, so Dispose can hand the
    /// process-wide AmpReader its earlier value back.
    /// </summary>
    private readonly string _previousResultsDirectory = AmpReader.Instance.ResultsDirectory;

    public CatalogTests()
    {
      Directory.CreateDirectory(_root);
      // Creates or opens the key under HKLM and sets PowershellVersion to "2.0", so the test
      // process needs write access to the local machine hive; Dispose does not remove the value.
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\PowerShell\1\PowershellEngine"))
        key.SetValue("PowershellVersion", "2.0");
      Logger.Init(_root);
      // Policy results and logs land under the root and are deleted with it.
      AmpReader.Instance.ResultsDirectory = _root;
    }

    public void Dispose()
    {
      AmpReader.Instance.ResultsDirectory = _previousResultsDirectory;
      Directory.Delete(_root, true);
    }

    /// <summary>
    /// A policy with the string parameters (each also a variable of that name), the further
    /// variables and the steps given in XAML.
    /// </summary>
    private static string Amp(string id, string[] parameters, string variables, string steps)
    {
      // Builds the Object payload as unformatted XML, one string Parameter with an empty Value per
      // name; SecurityElement.Escape then makes it fit inside the Data attribute. For example,
      // {"Folder"} gives one Parameter element with ParameterName, Label and ParameterType
      // attributes.
      string data = new XElement("Policy", new XElement("Parameters", parameters.Select(name =>
        new XElement("Parameter", new XAttribute("ParameterName", name), new XAttribute("Label", name), new XAttribute("ParameterType", "string"), new XAttribute("Value", ""))))).ToString(SaveOptions.DisableFormatting);
      // Plain string splicing, not an XML builder: variables and steps are inserted raw, so they
      // must be well-formed XAML fragments using the p, scg and x prefixes declared on Activity.
      // Every parameter also becomes a string Variable with an empty default, which is what lets
      // steps bind "[Name]".
      return
@"<Policy ID=""" + id + @""" Name=""Catalog policy"" Version=""1.1.22.0"">
  <Object Data=""" + System.Security.SecurityElement.Escape(data) + @""" />
  <Activity x:Class=""Policy"" xmlns=""http://schemas.microsoft.com/netfx/2009/xaml/activities"" xmlns:p=""clr-namespace:PolicyExecutor;assembly=PolicyExecutionEngine"" xmlns:scg=""clr-namespace:System.Collections.Generic;assembly=mscorlib"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
    <x:Members>
      <x:Property Name=""PolicyGUID"" Type=""InArgument(x:String)"" />
    </x:Members>
    <p:PolicySequence DisplayName=""Catalog policy"">
      <p:PolicySequence.Variables>
        " + string.Concat(parameters.Select(name => @"<Variable x:TypeArguments=""x:String"" Name=""" + name + @""" Default="""" />")) + variables + @"
      </p:PolicySequence.Variables>
      <p:PolicySequence.Activities>
        " + steps + @"
      </p:PolicySequence.Activities>
    </p:PolicySequence>
  </Activity>
</Policy>";
    }

    /// <summary>
    /// Serves the policy from the management server stand-in, runs it through AutomationManager with
    /// the given parameter values, waits for Done and gives the TaskOutput of its log.
    /// </summary>
    private XElement RunThroughAutomationManager(string[] parameters, string variables, string steps, params string[] values)
    {
      // A fresh id per run keeps the policies and instances of tests apart.
      string policyId = Guid.NewGuid().ToString();
      // The server is stopped in the finally block, so a failed assertion does not leave it
      // listening.
      var server = PolicyTests.ServePolicy(_root, policyId, Amp(policyId, parameters, variables, steps));
      try
      {
        // Values are paired with parameter names by index. Fewer values than names throws
        // IndexOutOfRangeException, and extra values are ignored; {"After"} with {after} gives a
        // single Parameter whose Value is that path.
        string xml = new XElement("Parameters", parameters.Select((name, i) =>
          new XElement("Parameter", new XAttribute("ParameterName", name), new XAttribute("Value", values[i])))).ToString();

        AutomationManagerExecutionResult exec = AutomationManager.AutomationManager.Instance.Execute(new AMExecutionParameters(policyId, xml));
        // Execute only starts the run; its instance id is what the status and log calls below work
        // with.
        Assert.True(exec.IsSuccess(), "Execute: " + exec.ReturnCode() + " " + exec.getException());
        string instance = exec.GetPolicyInstanceID();
        // A policy whose script fails still has to reach Done; the exit code in the log tells
        // failure from success.
        AutomationManagerStatusResult status = PolicyTests.WaitUntilDone(instance);
        Assert.Equal(AutomationManagerStatusResult.AutomationManagerJobStatus.Done, status.GetStatus());
        AutomationManagerLogResult log = AutomationManager.AutomationManager.Instance.GetLog(instance);
        Assert.True(log.IsSuccess(), "GetLog: " + log.getException());
        // The log file's root is the TaskOutput element, with ExitCode, ErrorOutput, StartTime,
        // FinishTime and ConsoleOutput children.
        return XElement.Parse(File.ReadAllText(log.GetLog().FullName));
      }
      finally
      {
        server.Stop();
      }
    }

    [Fact]
    public void FileStringAndNetworkActivitiesDoTheirWorkAndHandOnTheirOutputs()
    {
      // Two levels below the root, so CreateFolder has to create the missing intermediate folder
      // as well.
      string folder = Path.Combine(_root, "made", "sub");
      string source = Path.Combine(_root, "source.txt");
      File.WriteAllText(source, "copied text");
      // The steps hand outputs along: SplitString fills Tokens, AppendString concatenates them
      // into Joined, and the connectivity Status is logged. The three values feed Folder, Source
      // and Copy in that order.
      XElement output = RunThroughAutomationManager(new[] { "Folder", "Source", "Copy" },
@"<Variable x:TypeArguments=""x:String"" Name=""FolderInfo"" />
        <Variable x:TypeArguments=""scg:IEnumerable(x:Object)"" Name=""Tokens"" />
        <Variable x:TypeArguments=""scg:IEnumerable(x:Object)"" Name=""Joined"" />
        <Variable x:TypeArguments=""x:String"" Name=""Status"" />",
@"<p:CreateFolder Folder=""[Folder]"" Folder_DisplayArg=""Folder"" FolderInfo=""[FolderInfo]"" />
        <p:CopyFile FileName=""[Source]"" FileName_DisplayArg=""Source"" CopyName=""[Copy]"" CopyName_DisplayArg=""Copy"" />
        <p:SplitString StringToSplit=""alpha;beta;gamma"" StringToSplit_DisplayArg=""alpha;beta;gamma"" Separator="";"" Separator_DisplayArg="";"" Tokens=""[Tokens]"" />
        <p:AppendString Input=""[Tokens]"" Input_DisplayArg=""Tokens"" Accumulator=""[Joined]"" />
        <p:TestNetworkConnectivity To=""127.0.0.1"" To_DisplayArg=""127.0.0.1"" Status=""[Status]"" />
        <p:Log Message=""[Status]"" Message_DisplayArg=""Status"" />",
        folder, source, Path.Combine(folder, "copy.txt"));

      Assert.Equal("0", output.Element("ExitCode").Value);
      Assert.True(Directory.Exists(folder));
      Assert.Equal("copied text", File.ReadAllText(Path.Combine(folder, "copy.txt")));
      // ConsoleOutput holds the path of the report file, not the report text.
      string report = File.ReadAllText(output.Element("ConsoleOutput").Value);
      Assert.Contains("FolderInfo:", report);
      Assert.Contains(folder + "; Created ", report);
      // The tokens are joined with no separator, so "alpha;beta;gamma" becomes this string.
      Assert.Contains("alphabetagamma", report);
      Assert.Contains("Message: Success", report);
    }

    [Fact]
    public void WaitTakesItsTimeFromAPropertyOfTheLoopItem()
    {
      // "abcdefgh" has no ';', so Tokens holds one item of length 8. Wait ignores its literal
      // WaitTime of 0 and takes Item.Length, giving eight seconds.
      XElement output = RunThroughAutomationManager(new string[0],
@"<Variable x:TypeArguments=""scg:IEnumerable(x:Object)"" Name=""Tokens"" />
        <Variable x:TypeArguments=""x:Object"" Name=""Item"" />",
@"<p:SplitString StringToSplit=""abcdefgh"" StringToSplit_DisplayArg=""abcdefgh"" Separator="";"" Separator_DisplayArg="";"" Tokens=""[Tokens]"" />
        <p:ForEachLoop CollectionName=""[Tokens]"" CollectionDisplayName=""Tokens"" ItemValue=""[Item]"">
          <p:ForEachLoop.Each>
            <p:ForEachSequence DisplayName=""Each"">
              <p:ForEachSequence.Activities>
                <p:Wait WaitTime=""0"" WaitTime_DisplayArg=""Item.Length"" WaitTime_Item=""[Item]"" WaitTime_ItemProp=""Length"" />
              </p:ForEachSequence.Activities>
            </p:ForEachSequence>
          </p:ForEachLoop.Each>
        </p:ForEachLoop>");

      Assert.Equal("0", output.Element("ExitCode").Value);
      // The check allows one second less than the eight expected, as slack for timestamp rounding;
      // the whole TaskOutput is the failure message.
      Assert.True(DateTime.Parse(output.Element("FinishTime").Value) - DateTime.Parse(output.Element("StartTime").Value) >= TimeSpan.FromSeconds(7), output.ToString());
    }

    [Fact]
    public void FailingScriptEndsThePolicyDoneWithExitCode1AndItsError()
    {
      // "missing" is never created, so DeleteFolder fails; "after" shows whether the later step
      // ran.
      string missing = Path.Combine(_root, "missing");
      string after = Path.Combine(_root, "after");
      XElement output = RunThroughAutomationManager(new[] { "Folder", "After" }, "",
@"<p:DeleteFolder Folder=""[Folder]"" Folder_DisplayArg=""Folder"" />
        <p:CreateFolder Folder=""[After]"" Folder_DisplayArg=""After"" />",
        missing, after);

      Assert.Equal("1", output.Element("ExitCode").Value);
      Assert.Contains("Policy failed:", output.Element("ErrorOutput").Value);
      Assert.Contains(missing, output.Element("ErrorOutput").Value);
      // The policy stops at the failing step, so CreateFolder never runs.
      Assert.False(Directory.Exists(after));
    }

    [Fact]
    public void NetworkStatisticsTakesItsFilterTypeFromAVariable()
    {
      // FilterType is bound to the Type variable, set to "Protocol" here, rather than written as a
      // literal.
      XElement output = RunThroughAutomationManager(new[] { "Type", "Filter" },
@"<Variable x:TypeArguments=""scg:IEnumerable(x:Object)"" Name=""Rows"" />",
@"<p:NetworkStatistics FilterType=""[Type]"" Filter=""[Filter]"" Filter_DisplayArg=""Filter"" NetworkObjects=""[Rows]"" />",
        "Protocol", "none");

      Assert.Equal("0", output.Element("ExitCode").Value);
      Assert.Contains("Network Statistics", File.ReadAllText(output.Element("ConsoleOutput").Value));
    }

    [Fact]
    public void FailingLinkedPolicyFailsTheRunPolicyStep()
    {
      string missing = Path.Combine(_root, "missing");
      string after = Path.Combine(_root, "after");
      string innerId = Guid.NewGuid().ToString();
      // The inner policy is written as <id>.amp under root\server\policies; the test relies on the
      // outer run's server serving policies from that folder, so RunPolicy can fetch it by id.
      Directory.CreateDirectory(Path.Combine(_root, "server", "policies"));
      File.WriteAllText(Path.Combine(_root, "server", "policies", innerId + ".amp"), Amp(innerId, new string[0], "",
        @"<p:DeleteFolder Folder=""" + missing + @""" Folder_DisplayArg=""" + missing + @""" />"));
      XElement output = RunThroughAutomationManager(new[] { "After" }, "",
@"<p:RunPolicy RunPolicyId=""" + innerId + @""" RunPolicyName=""Inner"" />
        <p:CreateFolder Folder=""[After]"" Folder_DisplayArg=""After"" />",
        after);

      // The inner DeleteFolder failure carries through: the outer run ends with exit code 1, its
      // error names the inner missing path, and the step after RunPolicy does not run.
      Assert.Equal("1", output.Element("ExitCode").Value);
      Assert.Contains(missing, output.Element("ErrorOutput").Value);
      Assert.False(Directory.Exists(after));
    }
  }
}

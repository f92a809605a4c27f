using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using AutomationManager;
using dradaria.agent.framework;
using dradaria.agent.Selfhealing;
using Microsoft.Win32;
using PolicyExecutionEngine;
using PolicyExecutor;
using TorreDex;
using Xunit;

namespace dradaria.agent.Tests
{
  /// <summary>
  /// Policies run end to end: 003 AutomationManager → 014 AgentImpl (registry check, ServerEI
  /// download from the management server stand-in, queue) → 007 workflow and scripts in pwsh.
  /// </summary>
  public class PolicyTests : IDisposable
  {
    /// <summary>
    /// The local machine registry key where the tests set the PowerShell engine version that the
    /// agent checks.
    /// </summary>
    private const string PsKey = @"Software\Microsoft\PowerShell\1\PowershellEngine";
    private readonly string _root = Path.Combine(Path.GetTempPath(), "policy-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured at construction so Dispose can restore the process-wide AmpReader setting for later
    /// tests.
    /// </summary>
    private readonly string _previousResultsDirectory = AmpReader.Instance.ResultsDirectory;

    public PolicyTests()
    {
      Directory.CreateDirectory(_root);
      // Every test starts with version 2.0, which initialization accepts.
      SetPowerShellVersion("2.0");
      // Logger writes under this test's own root.
      Logger.Init(_root);
      AmpReader.Instance.ResultsDirectory = _root;
    }

    public void Dispose()
    {
      AmpReader.Instance.ResultsDirectory = _previousResultsDirectory;
      Directory.Delete(_root, true);
    }

    private static void SetPowerShellVersion(string version)
    {
      // CreateSubKey opens the key or creates it. Writing under the local machine hive needs
      // administrator rights.
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PsKey))
        key.SetValue("PowershellVersion", version);
    }

    /// <summary>
    /// The README sample: Log, FormatString into [Formatted], an IfObject on [Formatted] whose
    /// Then holds a RunScript writing [Text] to [OutFile] and returning it in [Written], a last Log.
    /// </summary>
    public static string SamplePolicy(string id, string version, bool logHasMessage)
    {
      // The script is stored base64-encoded in the activity. Its %id%-wrapped names Path, Text and
      // Written match the keys of the RunScript InArgs and OutArgs below.
      string script = Convert.ToBase64String(Encoding.ASCII.GetBytes(
        "Set-Content -LiteralPath $%id%Path%id% -Value $%id%Text%id%\r\n" +
        "$%id%Written%id% = (Get-Content -LiteralPath $%id%Path%id% -Raw).TrimEnd()\r\n" +
        "$%id%Result%id% = 0\r\n"));
      // The parameter definitions, OutFile empty and Greeting "hello", serialized as one
      // unformatted line and escaped below so they fit in an attribute.
      string data = new XElement("Policy", new XElement("Parameters",
        new XElement("Parameter", new XAttribute("ParameterName", "OutFile"), new XAttribute("Label", "Output file"), new XAttribute("ParameterType", "string"), new XAttribute("Value", "")),
        new XElement("Parameter", new XAttribute("ParameterName", "Greeting"), new XAttribute("Label", "Greeting"), new XAttribute("ParameterType", "string"), new XAttribute("Value", "hello")))).ToString(SaveOptions.DisableFormatting);
      // logHasMessage decides whether the first Log gets its Message_DisplayArg; without it the
      // run fails with a required argument 'Message' error, as two tests assert. The IfObject
      // compares [Formatted] with "Greeting: hello, world", so the script runs only when Greeting
      // is "hello".
      return
@"<Policy ID=""" + id + @""" Name=""Sample file policy"" Version=""" + version + @""">
  <Object Data=""" + System.Security.SecurityElement.Escape(data) + @""" />
  <Activity mc:Ignorable=""sap"" x:Class=""Policy"" xmlns=""http://schemas.microsoft.com/netfx/2009/xaml/activities"" xmlns:mc=""http://schemas.openxmlformats.org/markup-compatibility/2006"" xmlns:p=""clr-namespace:PolicyExecutor;assembly=PolicyExecutionEngine"" xmlns:sap=""http://schemas.microsoft.com/netfx/2009/xaml/activities/presentation"" xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
    <x:Members>
      <x:Property Name=""PolicyGUID"" Type=""InArgument(x:String)"" />
    </x:Members>
    <p:PolicySequence DisplayName=""Sample file policy"">
      <p:PolicySequence.Variables>
        <Variable x:TypeArguments=""x:String"" Name=""OutFile"" Default="""" />
        <Variable x:TypeArguments=""x:String"" Name=""Greeting"" Default=""hello"" />
        <Variable x:TypeArguments=""x:String"" Name=""Formatted"" />
        <Variable x:TypeArguments=""x:String"" Name=""Written"" />
      </p:PolicySequence.Variables>
      <p:PolicySequence.Activities>
        <p:Log Message=""[Greeting]""" + (logHasMessage ? @" Message_DisplayArg=""Greeting""" : "") + @" />
        <p:FormatString Text=""Greeting: {0}, {1}"" Input0=""[Greeting]"" Input0_DisplayArg=""Greeting"" Input1=""world"" FormattedString=""[Formatted]"" />
        <p:IfObject Type=""string"" Condition=""equals"" VariableString=""[Formatted]"" VariableString_DisplayArg=""Formatted"" ValueString=""Greeting: hello, world"" ValueString_DisplayArg=""Greeting: hello, world"">
          <p:IfObject.IfOption>
            <ActivityAction>
              <p:SequenceActivity DisplayName=""Then"">
                <p:SequenceActivity.Activities>
                  <p:RunScript script=""" + script + @""" RunAsCLU=""False"">
                    <p:RunScript.InArgs>
                      <p:InArg x:Key=""Path"" Name=""Path"" ArgType=""string"" isRequired=""True"">
                        <p:InArg.Arg><InArgument x:TypeArguments=""x:String"">[OutFile]</InArgument></p:InArg.Arg>
                      </p:InArg>
                      <p:InArg x:Key=""Text"" Name=""Text"" ArgType=""string"" isRequired=""True"">
                        <p:InArg.Arg><InArgument x:TypeArguments=""x:String"">[Formatted]</InArgument></p:InArg.Arg>
                      </p:InArg>
                    </p:RunScript.InArgs>
                    <p:RunScript.OutArgs>
                      <p:OutArg x:Key=""Written"" Name=""Written"" ArgType=""string"">
                        <p:OutArg.Arg><OutArgument x:TypeArguments=""x:String"">[Written]</OutArgument></p:OutArg.Arg>
                      </p:OutArg>
                    </p:RunScript.OutArgs>
                  </p:RunScript>
                </p:SequenceActivity.Activities>
              </p:SequenceActivity>
            </ActivityAction>
          </p:IfObject.IfOption>
        </p:IfObject>
        <p:Log Message=""[Written]"" Message_DisplayArg=""Written"" />
      </p:PolicySequence.Activities>
    </p:PolicySequence>
  </Activity>
</Policy>";
    }

    /// <summary>
    /// The values for one run; unlike the definitions in SamplePolicy, these carry only names and
    /// values.
    /// </summary>
    private static string Parameters(string outFile, string greeting)
    {
      return new XElement("Parameters",
        new XElement("Parameter", new XAttribute("ParameterName", "OutFile"), new XAttribute("Value", outFile)),
        new XElement("Parameter", new XAttribute("ParameterName", "Greeting"), new XAttribute("Value", greeting))).ToString();
    }

    /// <summary>
    /// Serves the policy from a management server stand-in for appliance 1001 on a free port, and
    /// points the agent's server settings at it.
    /// </summary>
    internal static ManagementServer.StandInServer ServePolicy(string root, string policyId, string amp)
    {
      Directory.CreateDirectory(Path.Combine(root, "server", "appliances", "1001"));
      Directory.CreateDirectory(Path.Combine(root, "server", "policies"));
      File.WriteAllText(Path.Combine(root, "server", "policies", policyId + ".amp"), amp);
      int port = ManagementServerTests.FreePort();
      var server = new ManagementServer.StandInServer(port, Path.Combine(root, "server"));
      server.Start();
      ServerConfig.Instance.Protocol = "http";
      ServerConfig.Instance.ServerIP = "127.0.0.1";
      ServerConfig.Instance.Port = port;
      ApplianceConfig.Instance.ApplianceID = 1001;
      return server;
    }

    /// <summary>
    /// Polls AutomationManager until the policy instance is Done (three minutes at most).
    /// </summary>
    internal static AutomationManagerStatusResult WaitUntilDone(string instance)
    {
      AutomationManagerStatusResult status = null;
      // Checks every half second until Done or until three minutes pass. The last status is
      // returned either way, and callers assert on it.
      for (DateTime end = DateTime.Now.AddMinutes(3); DateTime.Now < end; Thread.Sleep(500))
      {
        status = AutomationManager.AutomationManager.Instance.GetStatus(instance);
        if (status.GetStatus() == AutomationManagerStatusResult.AutomationManagerJobStatus.Done)
          break;
      }
      return status;
    }

    /// <summary>
    /// Runs the policy straight on the engine, as the policy queue does.
    /// </summary>
    private Policy RunOnEngine(string amp, string parameters)
    {
      var policy = new Policy("p1", parameters, amp, Guid.NewGuid().ToString());
      // Registered in ResultsStore before Execute, so status lookups by instance id work during
      // and after the run.
      ResultsStore.Add(policy.PolicyInstanceID, policy);
      AmpReader.Instance.Execute(policy);
      return policy;
    }

    [Fact]
    public void PolicyRunsThroughAutomationManagerAndItsLogHoldsTheOutputs()
    {
      string policyId = Guid.NewGuid().ToString();
      var server = ServePolicy(_root, policyId, SamplePolicy(policyId, "1.1.22.0", true));
      try
      {
        string outFile = Path.Combine(_root, "written.txt");

        // Execute returns an instance id right away, and completion is then awaited by polling.
        AutomationManagerExecutionResult exec = AutomationManager.AutomationManager.Instance.Execute(new AMExecutionParameters(policyId, Parameters(outFile, "hello")));
        Assert.True(exec.IsSuccess(), "Execute: " + exec.ReturnCode() + " " + exec.getException());
        string instance = exec.GetPolicyInstanceID();

        AutomationManagerStatusResult status = WaitUntilDone(instance);
        Assert.Equal(AutomationManagerStatusResult.AutomationManagerJobStatus.Done, status.GetStatus());
        // The file holds the formatted text only if the IfObject branch ran its script.
        Assert.Equal("Greeting: hello, world", File.ReadAllText(outFile).Trim());

        AutomationManagerLogResult log = AutomationManager.AutomationManager.Instance.GetLog(instance);
        Assert.True(log.IsSuccess(), "GetLog: " + log.getException());
        // GetLog names an XML file, and its ConsoleOutput element is itself the path of the report
        // text.
        XElement output = XElement.Parse(File.ReadAllText(log.GetLog().FullName));
        Assert.Equal("0", output.Element("ExitCode").Value);
        Assert.Equal("Sample file policy", output.Element("PolicyName").Value);
        string report = File.ReadAllText(output.Element("ConsoleOutput").Value);
        // The report lists activity outputs by name, including the script's Written value.
        Assert.Contains("FormattedString:", report);
        Assert.Contains("Written:", report);
        Assert.Contains("Greeting: hello, world", report);
      }
      finally
      {
        server.Stop();
      }
    }

    [Fact]
    public void SelfHealByPolicyReportsTheResultOfThePolicysRun()
    {
      // good has the Message display argument and runs; bad lacks it and fails.
      string good = Guid.NewGuid().ToString(), bad = Guid.NewGuid().ToString(), error;
      var server = ServePolicy(_root, good, SamplePolicy(good, "1.1.22.0", true));
      File.WriteAllText(Path.Combine(_root, "server", "policies", bad + ".amp"), SamplePolicy(bad, "1.1.22.0", false));
      // Sets the Install flag and engine version under the PowerShell key before self-healing runs
      // the policies.
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\PowerShell\1"))
        key.SetValue("Install", 1);
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PsKey))
        key.SetValue("PowerShellVersion", "2.0");
      try
      {
        // Execute returns whether the policy run succeeded and passes its error text out, which
        // serves as the assertion message here.
        Assert.True(new ExecuteAutomationPolicy().Execute("1", new AMExecutionParameters(good, Parameters(Path.Combine(_root, "healed.txt"), "hello")), out error), error);
        Assert.False(new ExecuteAutomationPolicy().Execute("2", new AMExecutionParameters(bad, Parameters(Path.Combine(_root, "never.txt"), "hello")), out error));
        // The failure reason from the policy's own run reaches the self-heal caller.
        Assert.Contains("required argument 'Message'", error);
      }
      finally
      {
        server.Stop();
      }
    }

    [Fact]
    public void InitializeRefusesWithoutPowerShell2()
    {
      // One configuration string is used for both calls, so only the registry version can change
      // the result.
      string config = Convert.ToBase64String(Encoding.ASCII.GetBytes("http://127.0.0.1:1|agent|MTAwMQ=="));
      // Version 1.0 must be refused with a nonzero code; 2.0 must give 0.
      SetPowerShellVersion("1.0");
      Assert.Equal(31014, new AgentImpl().Initialize(config, _root));
      // Restored to 2.0, the value the constructor sets.
      SetPowerShellVersion("2.0");
      Assert.Equal(0, new AgentImpl().Initialize(config, _root));
    }

    [Fact]
    public void AmpVersionMustLieBetweenTheMinimumAndTheEngineVersion()
    {
      Assert.True(AmpVersion.Supported("<Policy Version=\"1.1.22.0\" />"));
      Assert.False(AmpVersion.Supported("<Policy Version=\"1.1.21.9\" />"));
      // The upper bound is the engine assembly's version: the same version passes, and one more in
      // the revision part fails.
      Version engine = typeof(AmpVersion).Assembly.GetName().Version;
      Assert.True(AmpVersion.Supported("<Policy Version=\"" + engine + "\" />"));
      Assert.False(AmpVersion.Supported("<Policy Version=\"" + new Version(engine.Major, engine.Minor, engine.Build, engine.Revision + 1) + "\" />"));
    }

    [Fact]
    public void RequiredArgumentLeftEmptyFailsTheRunBeforeAnyStep()
    {
      string outFile = Path.Combine(_root, "never.txt");
      // Without Message_DisplayArg, the first Log's required Message counts as left empty.
      Policy policy = RunOnEngine(SamplePolicy("p1", "1.1.22.0", false), Parameters(outFile, "hello"));
      // The run still ends Done, with exit code 1 and the error, and the script never writes its
      // file.
      Assert.Equal(PolicyStatus.Done, ResultsStore.GetStatus(policy.PolicyInstanceID));
      Assert.Equal(1, policy.ExitCode);
      Assert.Contains("required argument 'Message'", policy.Error);
      Assert.False(File.Exists(outFile));
    }

    [Fact]
    public void IfObjectRunsItsThenOnlyWhenTheConditionHolds()
    {
      string taken = Path.Combine(_root, "taken.txt");
      string skipped = Path.Combine(_root, "skipped.txt");
      // "hello" makes [Formatted] equal the compared text. "bye" makes it "Greeting: bye, world",
      // so the Then branch is skipped.
      Policy yes = RunOnEngine(SamplePolicy("p1", "1.1.22.0", true), Parameters(taken, "hello"));
      Policy no = RunOnEngine(SamplePolicy("p1", "1.1.22.0", true), Parameters(skipped, "bye"));
      Assert.Equal(0, yes.ExitCode);
      Assert.Equal(0, no.ExitCode);
      Assert.True(File.Exists(taken));
      Assert.False(File.Exists(skipped));
      // The results file records both compared values and the condition even when the branch is
      // not taken.
      Assert.Contains("Greeting: bye, world - EQUALS - Greeting: hello, world", File.ReadAllText(no.ResultsLocation));
    }

    [Fact]
    public void IfObjectContainsOnAnUnsetVariableStillTakesABranch()
    {
      string taken = Path.Combine(_root, "taken.txt");
      // Changes the condition to "does not contain" on [Written], which is unset until the script
      // runs; the branch must still be taken and write the file.
      string amp = SamplePolicy("p1", "1.1.22.0", true).Replace("Condition=\"equals\" VariableString=\"[Formatted]\"", "Condition=\"does not contain\" VariableString=\"[Written]\"");
      Policy policy = RunOnEngine(amp, Parameters(taken, "hello"));
      Assert.Equal(0, policy.ExitCode);
      Assert.True(File.Exists(taken));
    }

    [Fact]
    public void IfElseOnAnUnsetVariableStillTakesABranch()
    {
      string taken = Path.Combine(_root, "taken.txt");
      string elseOption = "<p:IfElse.ElseOption><ActivityAction><p:SequenceActivity DisplayName=\"Else\"><p:SequenceActivity.Activities>" +
        "<p:Log Message=\"[Greeting]\" Message_DisplayArg=\"Greeting\" /></p:SequenceActivity.Activities></p:SequenceActivity></ActivityAction></p:IfElse.ElseOption>";
      // Turns the IfObject into an IfElse whose Else only logs, and tests "does not equal" on the
      // unset [Written]. The written file shows that Then was chosen.
      string amp = SamplePolicy("p1", "1.1.22.0", true).Replace("p:IfObject", "p:IfElse").Replace("</p:IfElse>", elseOption + "</p:IfElse>")
        .Replace("Condition=\"equals\" VariableString=\"[Formatted]\"", "Condition=\"does not equal\" VariableString=\"[Written]\"");
      Policy policy = RunOnEngine(amp, Parameters(taken, "hello"));
      Assert.Equal(0, policy.ExitCode);
      Assert.True(File.Exists(taken));
    }

    [Fact]
    public void PolicyReadGoesOnPastAnEmptyActivitiesNode()
    {
      // Two PolicySequence nodes: the first has an empty Activities element, and the second holds
      // the only activity.
      string amp = "<Activity Name=\"P\" xmlns:p=\"clr-namespace:PolicyExecutor;assembly=PolicyExecutionEngine\">" +
        "<p:PolicySequence><p:PolicySequence.Activities /></p:PolicySequence><p:PolicySequence><p:PolicySequence.Activities>" +
        "<p:RemoveDefaultWallpaper TypeName=\"RemoveDefaultWallpaper\" DisplayName=\"Wallpaper\" Result=\"[Result]\" />" +
        "</p:PolicySequence.Activities></p:PolicySequence></Activity>";
      var policy = new Policy("p1", "", amp, Guid.NewGuid().ToString());
      ResultsStore.Add(policy.PolicyInstanceID, policy);
      policy.Read();
      // Only the activity of the later node asks for impersonation.
      Assert.True(policy.Impersonate);
    }
  }
}

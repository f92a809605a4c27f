/*
 * Runs the agent's ServerProxy against a StandInServer over loopback HTTP and checks both what the
 * agent receives and what the server stores. Run copies the sample data folder and starts the
 * server on a free port. It then copies the test binaries into a temp bin folder next to a config
 * folder that names that port and a session id, and creates the agent object in a new application
 * domain whose base is that bin folder. The agent call's result string and the data folder go to
 * the check. Afterwards the domain is unloaded, the server is stopped and the whole temp root is
 * deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using ManagementServer;
using Xunit;

namespace dradaria.agent.Tests
{
  public class ManagementServerTests
  {
    /// <summary>
    /// The agent's side, run in an application domain whose base directory is a temp bin folder,
    /// so ServerConfig.xml and ApplianceConfig.xml in its ..\config point ServerProxy at the
    /// stand-in and the framework's singletons are its own.
    /// </summary>
    public class AgentSide : MarshalByRefObject
    {
      /// <summary>
      /// Makes four calls in turn, and the submission uses the first task id from getTaskList. It
      /// joins eight answers with '|': the ApplianceID check's signature, whether a ScanTask check
      /// exists, the first config's first complex key, the task count, the first task id, the count
      /// of invalid submissions, whether the status is Normal, and the server's message last.
      /// </summary>
      public string RoundTrip()
      {
        ServerProxy proxy = ServerProxy.Instance;
        T_CheckConfig[] check = proxy.CheckConfig();
        T_Config[] config = proxy.GetConfig(new[] { "Appliance" });
        T_TaskConfig2[] tasks = proxy.getTaskList(false);
        int[] malformed;
        AgentStatus status;
        string message;
        int[] invalid = proxy.submitTask(new[] { new T_DataWithState { TaskID = tasks[0].TaskID, LocalScanTime = "2024-01-01 10:00:00", Cooked = new[] { new T_CookedWithState { CookedData = "cpu=7" } } } }, out malformed, out status, out message);
        return string.Join("|", check.First(c => c.configtype == "ApplianceID").signature, check.Any(c => c.configtype == "ScanTask"),
          config.First().complexValues.First().key1, tasks.Length, tasks[0].TaskID, invalid.Length, status == AgentStatus.Normal, message);
      }

      /// <summary>
      /// Makes one call with the session id from the config file, then reports whether CheckConfig
      /// came back null, the status machine's status and the session id ServerConfig holds
      /// afterwards.
      /// </summary>
      public string StaleSession()
      {
        T_CheckConfig[] check = ServerProxy.Instance.CheckConfig();
        return string.Join("|", check == null, StatusMachine.Instance.Status, ServerConfig.Instance.AgentSessionId);
      }
    }

    /// <summary>
    /// Starts the stand-in on a copy of its sample data folder, runs the agent call, and hands
    /// its result and the data folder to the check.
    /// </summary>
    internal static void Run<T>(Func<T, string> agentCall, string agentSessionId, Action<string, string> check) where T : MarshalByRefObject
    {
      // The GUID in N format gives each run its own root, so the data, bin and config folders of
      // separate runs never share a path.
      string root = Path.Combine(Path.GetTempPath(), "ms-test-" + Guid.NewGuid().ToString("N"));
      string dataFolder = Path.Combine(root, "data");
      CopyFolder(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleData"), dataFolder);
      int port = ManagementServerTests.FreePort();
      StandInServer server = new StandInServer(port, dataFolder);
      server.Start();

      string bin = Path.Combine(root, "bin");
      // The bin copy becomes the agent domain's base, so root/config is the ..\config where it
      // finds ServerConfig.xml and ApplianceConfig.xml.
      CopyFolder(AppDomain.CurrentDomain.BaseDirectory, bin);
      Directory.CreateDirectory(Path.Combine(root, "config"));
      // The session id goes into the file as given: "0" for the round trip and "777" for the
      // stale-session test.
      File.WriteAllText(Path.Combine(root, "config", "ServerConfig.xml"),
        "<ServerConfig><ServerIP>127.0.0.1</ServerIP><Port>" + port + "</Port><Protocol>http</Protocol><AgentSessionId>" + agentSessionId + "</AgentSessionId></ServerConfig>");
      File.WriteAllText(Path.Combine(root, "config", "ApplianceConfig.xml"), "<ApplianceConfig><ApplianceID>1001</ApplianceID></ApplianceConfig>");
      AppDomain domain = AppDomain.CreateDomain("agent", null, new AppDomainSetup { ApplicationBase = bin });
      try
      {
        // CreateInstanceAndUnwrap returns a proxy to an object living in the new domain, so
        // agentCall runs there with that domain's own singletons and only its string result comes
        // back.
        T agent = (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        check(agentCall(agent), dataFolder);
      }
      finally
      {
        // Cleanup runs even when the check throws. The domain is unloaded before the server stops
        // and before the root holding its bin folder is deleted.
        AppDomain.Unload(domain);
        server.Stop();
        Directory.Delete(root, true);
      }
    }

    /// <summary>
    /// A loopback port no one listens on, for a stand-in server.
    /// </summary>
    internal static int FreePort()
    {
      // Port 0 lets the OS choose a free loopback port, and the listener is stopped at once so a
      // server can bind the number read from its endpoint.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    [Fact]
    public void ServerProxyGetsTheDataFolderAnswersAndItsSubmissionLandsInTheFolder()
    {
      // Starting from session id 0, the agent's first exchange must show up as a SessionHello in
      // the server's calls.log.
      Run((AgentSide agent) => agent.RoundTrip(), "0", (answer, data) =>
      {
        string[] result = answer.Split('|');
        Assert.Equal(new[] { "1001", "True", "ServerPoll", "1", "5001", "0", "True" }, result.Take(7).ToArray());
        string stored = result[7].Substring("Stored as ".Length);
        // The name after the prefix is a file under appliances/1001/received in the data folder.
        // That submission must carry task 5001 and the cooked data.
        string submission = File.ReadAllText(Path.Combine(data, "appliances", "1001", "received", stored));
        Assert.Contains("<TaskID>5001</TaskID>", submission);
        Assert.Contains("cpu=7", submission);
        Assert.Contains("SessionHello", File.ReadAllText(Path.Combine(data, "calls.log")));
      });
    }

    /// <summary>
    /// "777" is a session the server does not know. The expected answer means CheckConfig returned
    /// null, the status became InvalidSession and the stored id was reset.
    /// </summary>
    [Fact]
    public void AnUnknownSessionGetsTheFaultTheAgentTurnsIntoInvalidSession()
    {
      // The agent drops the stale id (-1) so its next call says hello again.
      Run((AgentSide agent) => agent.StaleSession(), "777", (answer, data) => Assert.Equal("True|InvalidSession|-1", answer));
    }

    /// <summary>
    /// Recreates the source tree under target. The relative part is the file path after the source
    /// path (trailing separator trimmed) plus one separator. For example, source "/t/bin/" and file
    /// "/t/bin/SampleData/a.xml" give "SampleData/a.xml". File.Copy does not overwrite, so target
    /// must not already hold the file.
    /// </summary>
    private static void CopyFolder(string source, string target)
    {
      foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
      {
        string copy = Path.Combine(target, file.Substring(source.TrimEnd(Path.DirectorySeparatorChar).Length + 1));
        Directory.CreateDirectory(Path.GetDirectoryName(copy));
        File.Copy(file, copy);
      }
    }
  }
}

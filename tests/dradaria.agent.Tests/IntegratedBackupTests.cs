/*
 * Covers integrated backup maintenance and backup discovery. The Sis class fixture points three
 * environment variables at folders under Root, starts a StandInServer on a free port over
 * Root\server, and sets up SISClient and IntegratedBackupConfig; all tests share this process-wide
 * state. Profile tests pass ServerConfig trees to IntegratedBackupConfigReader and read the result
 * back through BackupClient. Download and evaluator tests publish a GenericFiles catalog with
 * PublishCatalog first. Discovery tests write DSClient.xml and services.txt, then run the
 * SolraBexBuilder collector or NALocalAssetScanner. The installed engine carries over between
 * tests, so tests that depend on it call Uninstall or InstallEngine first.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.Communication.SIS;
using dradaria.agent.framework.Configuration;
using dradaria.agent.framework.localAssetScanner;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.IntegratedBackupMaintenance;
using ncCoreBackupClientLib;
using Xunit;

namespace dradaria.agent.Tests
{
  /// <summary>
  /// Backup Manager maintenance (010) and backup discovery (011) against the engine, DS-Client and
  /// service stand-ins, with a local HTTP folder as the SIS of the GenericFiles catalog.
  /// </summary>
  [Collection("IntegratedBackup")]
  public class IntegratedBackupTests : IClassFixture<IntegratedBackupTests.Sis>
  {
    /// <summary>
    /// Static, so the fixture and every test use the same folder; the GUID keeps it apart from
    /// folders of earlier runs.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "IntegratedBackupTests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Lies inside the folder given to the StandInServer. The download tests rely on files written
    /// here being fetched over HTTP through SISServerURL.
    /// </summary>
    private static readonly string SisFolder = Path.Combine(Root, "server", "files");
    private static readonly AgentLog Log = AgentLog.GetLogger(AgentLog.LoggerType.AGENT);

    /// <summary>
    /// The stand-ins' state folders and the management server stand-in serving SisFolder as the SIS.
    /// </summary>
    public class Sis : IDisposable
    {
      /// <summary>
      /// Names of environment variables. Each one is set to a folder of the same name under Root,
      /// and DSClient() writes its files into two of those folders.
      /// </summary>
      private static readonly string[] StandInFolders = { "D2D_ENGINE_STANDIN_DIR", "DSCLIENT_STANDIN_DIR", "SERVICE_CONTROL_STANDIN_DIR" };
      /// <summary>
      /// Captured before the constructor overwrites them. Restoring a null in Dispose removes the
      /// variable again.
      /// </summary>
      private readonly string[] previousFolders = Array.ConvertAll(StandInFolders, Environment.GetEnvironmentVariable);
      private ManagementServer.StandInServer server;

      /// <summary>
      /// Static so tests can pass the port to RunAgent without holding the fixture instance.
      /// </summary>
      public static int Port { get; private set; }

      public Sis()
      {
        Directory.CreateDirectory(SisFolder);
        foreach (string folder in StandInFolders)
        {
          Environment.SetEnvironmentVariable(folder, Path.Combine(Root, folder));
        }

        Port = ManagementServerTests.FreePort();
        server = new ManagementServer.StandInServer(Port, Path.Combine(Root, "server"));
        server.Start();
        string prefix = "http://127.0.0.1:" + Port + "/";

        // TrimEnd drops the trailing slash, so the configured URL ends in the port.
        ApplianceConfig.Instance.SISServerURL = prefix.TrimEnd('/');
        // Downloads get thirty seconds before they time out.
        ApplianceConfig.Instance.SISDownloadTimeoutMilliseconds = 30000;
        // Started only after the URL and timeout are set. Dispose stops it before the server, so
        // no download is left pointing at a closed port.
        SISClient.Instance.Start();
        // Integrated backup is switched on and unfrozen for every test of the class.
        IntegratedBackupConfig.Instance.Enabled = TriState.TrueState;
        IntegratedBackupConfig.Instance.Frozen = TriState.FalseState;
      }

      public void Dispose()
      {
        SISClient.Instance.Stop();
        server.Stop();
        for (int i = 0; i < StandInFolders.Length; i++)
        {
          Environment.SetEnvironmentVariable(StandInFolders[i], previousFolders[i]);
        }
      }
    }

    /// <summary>
    /// A string-valued configuration entry; several values become several entries of the values
    /// array.
    /// </summary>
    private static T_Config Leaf(string key, params string[] values)
    {
      return new T_Config { key1 = key, valuetype = "string", values = values };
    }

    /// <summary>
    /// A complex entry carries its children in complexValues and an empty, non-null values array.
    /// </summary>
    private static T_Config Node(string key, params T_Config[] children)
    {
      return new T_Config { key1 = key, valuetype = "complex", values = new string[0], complexValues = children };
    }

    /// <summary>
    /// UTF-8 bytes as Base64, the form the secret values arrive in; the tests expect them back
    /// decoded, e.g. B64("sh@re") applied as "sh@re".
    /// </summary>
    private static string B64(string text)
    {
      return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// A BackupManager configuration as the server sends it: device share and probe account
    /// instead of the profile's own destination and credentials.
    /// </summary>
    private static T_Config[] ServerConfig(string share)
    {
      var rule = Node("rule", Leaf("ruleType", "include"), Leaf("filterType", "file"), Leaf("pattern", "*.docx"));
      // The two sources come out of the engine joined by a comma as ArchiveSource.0.sources.
      var policy = Node("policy", Leaf("policyName", "Documents"), Leaf("sources", @"C:\Users", @"D:\Shared"), Leaf("copyFrequency", "1"),
        Leaf("deleteSources", "false"), Node("rulesList", rule));
      // UseProfileDestination and UseProfileCredentials are false, so the BackupShare URL and
      // password and the probe account become the profile's destination and admin user.
      // backupLicenseType has no valuetype at all.
      return new[]
      {
        Node("BackupManager",
          new T_Config { key1 = "backupLicenseType", values = new[] { "BackupManagerAdvanced" } },
          Node("Machine Backup Settings", Node("machine",
            Leaf("Profile.BackupVolumesFullMachine", "true"), Leaf("Profile.Sources", "C", "E"),
            Leaf("Profile.UseProfileDestination", "false"), Leaf("Profile.UseProfileCredentials", "false"),
            Leaf("Profile.UseInstallDate", "false"), Leaf("Profile.BackupStartDate", "2024-05-01"),
            Leaf("Profile.BackupStartTime", "22:00"), Leaf("Profile.BackupScheduleType", "Daily"))),
          Node("File Backup Settings", Node("fileCopy", Leaf("Profile.FileCopyEnabled", "true"), Node("policyList", policy))),
          Node("Recovery Point Storage", Node("storage", Leaf("Profile.RecoveryPointsToKeep", "31"), Leaf("Profile.EncryptionKey", B64("k3y")))),
          Node("BackupManagerCredential", Leaf("AgentProbeAccountUserName", "probe"), Leaf("AgentProbeAccountPassword", B64("pr0be"))),
          Node("BackupShare", Leaf("BackupShareURL", share), Leaf("BackupShareAccountUserName", "shareuser"), Leaf("BackupShareAccountPassword", B64("sh@re"))),
          Node("BackupAmazonCloudBucket", Leaf("BucketRegion", "eu-west-1")))
      };
    }

    /// <summary>
    /// The installer is only a text file. The version passed here, 16.0.1128.0, is the one the
    /// agent test later expects as ProductVersion.
    /// </summary>
    private static void InstallEngine()
    {
      string installer = Path.Combine(Root, "setup.zip");
      File.WriteAllText(installer, "installer");
      new BackupClient().InstallProduct(installer, new Version(16, 0, 1128, 0));
    }

    [Fact]
    public void ServerConfigBecomesTheProfileOfTheBackupEngine()
    {
      InstallEngine();
      // A unique share per run ensures the destination read back was written by this call, not
      // left by an earlier test or run.
      string share = @"\\127.0.0.1\backup-" + Guid.NewGuid().ToString("N");

      IntegratedBackupConfigReader.Instance.create(ServerConfig(share));

      IntegratedBackupD2DConfig applied = new BackupClient().GetConfiguration();
      Assert.NotNull(applied);
      // Traces the mapping: Sources "C" and "E" join to "C,E", the bucket region lands under
      // FileBackupSettings, and the encryption key arrives decoded as "k3y".
      Assert.Equal(share, applied.GetValue("MachineBackupSettings.Profile.Destination"));
      Assert.Equal("sh@re", applied.GetValue("MachineBackupSettings.Profile.DestinationPassword"));
      Assert.Equal("probe", applied.GetValue("MachineBackupSettings.Profile.AdminUserName"));
      Assert.Equal("C,E", applied.GetValue("MachineBackupSettings.Profile.Sources"));
      Assert.Equal("eu-west-1", applied.GetValue("FileBackupSettings.Profile.CloudBucketRegion"));
      Assert.Equal("k3y", applied.GetValue("RecoveryPointStorage.Profile.EncryptionKey"));
      Assert.Equal(@"C:\Users,D:\Shared", applied.GetValue("ArchiveSource.0.sources"));
      Assert.Equal("*.docx", applied.GetValue("ArchiveSource.0.Rule.0.pattern"));
      // "BackupManagerAdvanced" is read as LicenseType.Advanced.
      Assert.Equal(IntegratedBackupDownloadValidator.LicenseType.Advanced, IntegratedBackupConfig.Instance.LicenseType);
      Assert.Equal("probe", IntegratedBackupConfig.Instance.IntegratedBackupUser);
      Assert.True(IntegratedBackupConfig.Instance.IsProfileApplied);
    }

    [Fact]
    public void ProfileThatCouldNotBeAppliedIsAppliedWhenTheSameProfileComesAgain()
    {
      // With no engine installed the profile cannot be applied, so IsProfileApplied must stay
      // false.
      new BackupClient().Uninstall();
      string share = @"\\127.0.0.1\retry-" + Guid.NewGuid().ToString("N");

      IntegratedBackupConfigReader.Instance.create(ServerConfig(share));
      Assert.Null(new BackupClient().GetConfiguration());
      Assert.False(IntegratedBackupConfig.Instance.IsProfileApplied);

      InstallEngine();
      // The same configuration a second time must not be skipped as unchanged: because the first
      // attempt was not applied, the reader applies it now that the engine exists.
      IntegratedBackupConfigReader.Instance.create(ServerConfig(share));
      Assert.Equal(share, new BackupClient().GetConfiguration().GetValue("MachineBackupSettings.Profile.Destination"));
    }

    /// <summary>
    /// Publishes installer and update on the SIS folder and, through its catalog, in the agent's
    /// Temp folder; installerChecksumOf names the content the catalog's checksum is taken from.
    /// </summary>
    private static byte[] PublishCatalog(string installerChecksumOf)
    {
      // The GUID gives each call an installer with a different SHA-1, so a file left over from
      // another test cannot match the catalog by accident.
      byte[] installer = Encoding.UTF8.GetBytes("installer " + Guid.NewGuid());
      byte[] update = Encoding.UTF8.GetBytes("update");
      Directory.CreateDirectory(Path.Combine(SisFolder, "bm"));
      File.WriteAllBytes(Path.Combine(SisFolder, "bm", "BackupManagerSetup.zip"), installer);
      File.WriteAllBytes(Path.Combine(SisFolder, "bm", "BackupManagerUpdate.zip"), update);
      // With null the checksum is taken from the real installer. With any text it comes from that
      // text instead, so the downloaded file cannot match.
      byte[] checksummed = installerChecksumOf == null ? installer : Encoding.UTF8.GetBytes(installerChecksumOf);
      // BitConverter writes hex pairs joined by dashes, such as "AB-CD"; dropping the dashes gives
      // "ABCD".
      Func<byte[], string> sha1 = b => BitConverter.ToString(SHA1.Create().ComputeHash(b)).Replace("-", "");
      string entry = "<GenericFile Type=\"BackupManager\" FileID=\"{0}\" Architecture=\"{1}\" Name=\"bm/{2}\" Version=\"{3}\" ComponentVersion=\"{4}\" Checksum=\"{5}\" Size=\"{6}\"/>";
      // Installer entries for x64 and x86 both point at the same file, version 16.0.1128. The
      // update entry, for all architectures, is 16.0.1200 with component version 1.1.0.0.
      string catalog = "<GenericFiles TimeStamp=\"1\"><Range Name=\"BM\" MinimumVersion=\"0.0\">"
        + string.Format(entry, "Installer", "x64", "BackupManagerSetup.zip", "16.0.1128", "1.0.0.0", sha1(checksummed), installer.Length)
        + string.Format(entry, "Installer", "x86", "BackupManagerSetup.zip", "16.0.1128", "1.0.0.0", sha1(checksummed), installer.Length)
        + string.Format(entry, "Update", "All", "BackupManagerUpdate.zip", "16.0.1200", "1.1.0.0", sha1(update), update.Length)
        + "</Range></GenericFiles>";
      File.WriteAllText(Path.Combine(SisFolder, "GenericFiles.xml"), catalog);
      // The same catalog is also written to the agent's Temp folder, where the downloader and
      // evaluator read it locally.
      File.WriteAllText(Path.Combine(Utility.GetTempFolder(), "GenericFiles.xml"), catalog);
      // Removes cached BackupManager files, recursively in Temp and at the top of the integrated
      // backup folder, so every download has to fetch again. ReCacheGenericFileInfo then reloads
      // the new catalog.
      foreach (string stale in Directory.GetFiles(Utility.GetTempFolder(), "BackupManager*", SearchOption.AllDirectories)
        .Concat(Directory.GetFiles(IntegratedBackupDownloadValidator.GetIntegratedBackupDir(), "BackupManager*")))
      {
        File.Delete(stale);
      }
      IntegratedBackupDownloader.Instance.ReCacheGenericFileInfo();
      return installer;
    }

    private static string Decide(string installed, string update)
    {
      // The installed version and the applied update version go into D2DInstalledVersionInfo, and
      // the evaluator answers with an action string.
      return new InstallOrUpgradeEvaluator(Log, new D2DInstalledVersionInfo(new Version(installed), new Version(update))).ActionRequired();
    }

    [Fact]
    public void EvaluatorDecidesFromInstalledCatalogAndServerVersions()
    {
      PublishCatalog(null);
      // An empty value means the server expects no particular component version.
      IntegratedBackupConfig.Instance.BackupManageVersionExpectedByDravoVik = "";

      // Against this catalog, with nothing installed the main installer is needed; with 16.0.1128
      // and no update the update install follows; with update 16.0.1200 applied nothing is left to
      // do.
      Assert.Equal("MAININSTALLER", Decide("0.0.0.0", "0.0.0.0"));
      Assert.Equal("UPDATEINSTALL", Decide("16.0.1128.0", "0.0.0.0"));
      Assert.Equal("NONE", Decide("16.0.1128.0", "16.0.1200.0"));

      // The server holds the product at component 1.0 while the catalog offers 1.1: an installed
      // product is left alone, a missing one is still installed.
      IntegratedBackupConfig.Instance.BackupManageVersionExpectedByDravoVik = "1.0.0.0";
      Assert.Equal("NONE", Decide("16.0.1128.0", "0.0.0.0"));
      Assert.Equal("MAININSTALLER", Decide("0.0.0.0", "0.0.0.0"));
      // The setting is a singleton, so it is cleared again for the tests that follow.
      IntegratedBackupConfig.Instance.BackupManageVersionExpectedByDravoVik = "";
    }

    [Fact]
    public void DownloaderFetchesTheInstallerFromSisAndChecksItsSha1()
    {
      byte[] installer = PublishCatalog(null);

      var status = IntegratedBackupDownloader.Instance.DownloadInstaller(new Version("0.0.0.0"), true, Environment.Is64BitOperatingSystem);

      Assert.Equal(IntegratedBackupDownloadValidator.DownLoadStatus.Success, status);
      string kept = Path.Combine(IntegratedBackupDownloadValidator.GetIntegratedBackupDir(), IntegratedBackupClient.InstallerZIPFileName);
      // The file is kept in the integrated backup folder under InstallerZIPFileName and must match
      // the published bytes exactly.
      Assert.Equal(installer, File.ReadAllBytes(kept));
    }

    [Fact]
    public void DownloaderRefusesAnInstallerWhoseSha1DiffersFromTheCatalog()
    {
      PublishCatalog("some other installer");

      var status = IntegratedBackupDownloader.Instance.DownloadInstaller(new Version("0.0.0.0"), true, Environment.Is64BitOperatingSystem);

      Assert.Equal(IntegratedBackupDownloadValidator.DownLoadStatus.Failed, status);
      // A download that fails the checksum leaves no installer behind.
      Assert.False(File.Exists(Path.Combine(IntegratedBackupDownloadValidator.GetIntegratedBackupDir(), IntegratedBackupClient.InstallerZIPFileName)));
    }

    /// <summary>
    /// Creates the parent folder, then writes value with XmlSerializer; File.Create replaces any
    /// existing file.
    /// </summary>
    internal static void Write<T>(string path, T value)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      using (var stream = File.Create(path))
      {
        new XmlSerializer(typeof(T)).Serialize(stream, value);
      }
    }

    /// <summary>
    /// The agent service against the stand-in: the server enables BackupManager through its check
    /// config and runs the status service 406; the agent installs Backup Manager from the SIS
    /// catalog (kept in Temp whatever the deploy type), applies the profile and submits the status.
    /// </summary>
    [Fact]
    public void AgentEnabledByTheServerInstallsBackupManagerAndSubmitsItsStatusThroughService406()
    {
      // Starts without an engine, so the agent itself has to install it.
      new BackupClient().Uninstall();
      PublishCatalog(null);
      string server = Path.Combine(Root, "server"), appliance = Path.Combine(server, "appliances", "1001");
      // SampleData is copied into the server folder first, so the files written below replace any
      // of the same name.
      AgentServiceTests.CopyFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleData"), server, SearchOption.AllDirectories);
      // The check configuration marks BackupManager as enabled for this appliance.
      Write(Path.Combine(appliance, "checkconfig", "BackupManager.xml"), new T_CheckConfig { properties = new[] { "enabled" } });
      Write(Path.Combine(appliance, "config", "BackupManager.xml"), ServerConfig(@"\\127.0.0.1\agent"));
      // Registers service 406 with an interval scheduler, loaded from the maintenance assembly.
      Write(Path.Combine(appliance, "modules.xml"), new[] { new T_MMS_Module { ServiceID = 406, Filename = "dradaria.agent.IntegratedBackupMaintenance.dll",
        Classname = "dradaria.agent.IntegratedBackupMaintenance.IntegratedBackupStatusService", SchedulerType = "interval" } });
      // Task 5046 runs service 406 with a scan interval of 3600.
      Write(Path.Combine(appliance, "tasks.xml"), new[] { new T_TaskConfig2 { TaskID = 5046, ServiceID = 406, TargetURI = "127.0.0.1",
        Parameter = new[] { new T_ConfigValue { pKey = Keys.SCAN_INTERVAL, pValue = "3600" } } } });
      string received = Path.Combine(appliance, "received");
      // Checks for any TaskSubmit1 file in received that carries task 5046 and CookedData
      // "Installed".
      Func<bool> installedReported = () => Directory.Exists(received) && Directory.GetFiles(received, "*-TaskSubmit1.xml")
        .Select(File.ReadAllText).Any(f => f.Contains("<TaskID>5046</TaskID>") && f.Contains("<CookedData>Installed</CookedData>"));

      // The agent runs under Root\agent until the status is reported and the engine has a
      // configuration.
      AgentServiceTests.RunAgent(Path.Combine(Root, "agent"), Sis.Port, "EndpointAgent", () => installedReported() && new BackupClient().GetConfiguration() != null);

      Assert.True(installedReported(), "no status of service 406 with Backup Manager installed");
      // The version installed from the catalog installer.
      Assert.Equal(new Version(16, 0, 1128, 0), new BackupClient().ProductVersion);
      Assert.Equal(@"\\127.0.0.1\agent", new BackupClient().GetConfiguration().GetValue("MachineBackupSettings.Profile.Destination"));
    }

    /// <summary>
    /// The smallest IDTORequestProvider, carrying the request the collector builder reads.
    /// </summary>
    private class Request : IDTORequestProvider
    {
      public DTORequest RequestDTO { get; set; }
    }

    /// <summary>
    /// A DS-Client stand-in with two backup sets and a running DS-Client service; returns the
    /// asset job properties that ask for its discovery.
    /// </summary>
    private static Hashtable DSClient(string password)
    {
      string dsclient = Path.Combine(Root, "DSCLIENT_STANDIN_DIR");
      Directory.CreateDirectory(dsclient);
      // Port 4404, user admin and password s3cret are fixed here. The password argument only goes
      // into the job properties, so any value other than "s3cret" makes the logon fail.
      File.WriteAllText(Path.Combine(dsclient, "DSClient.xml"),
        "<DSClient port=\"4404\" user=\"admin\" password=\"s3cret\">"
        + "<BackupSet id=\"7\" name=\"Files\" computer=\"HOST1\" dataType=\"FileSystem\" lastBackup=\"1700000000\"/>"
        + "<BackupSet id=\"8\" name=\"Databases\" computer=\"HOST2\" dataType=\"MSSQLServer\" lastBackup=\"1700003600\"/>"
        + "</DSClient>");
      string services = Path.Combine(Root, "SERVICE_CONTROL_STANDIN_DIR");
      Directory.CreateDirectory(services);
      // One pipe-separated service entry marked Running, with the test process's own id as its
      // process id.
      File.WriteAllText(Path.Combine(services, "services.txt"),
        "DS-Client|DS-Client|Running|Automatic|Win32OwnProcess||" + System.Diagnostics.Process.GetCurrentProcess().Id + "|\n");

      // The discovery flag is "true", the port matches the file, and user name and password are
      // Base64 as the collector expects.
      var properties = new Hashtable
      {
        { Keys.ASSET_DISCO_ASIGRA, "true" }, { Keys.ASIGRA_DISCO_PORT, "4404" },
        { Keys.ASIGRA_DISCO_USERNAME, B64("admin") }, { Keys.ASIGRA_DISCO_PASSWORD, B64(password) }
      };
      return properties;
    }

    private static T_CimHolder Discover(string password)
    {
      var properties = DSClient(password);
      // The discovery properties are nested under ASSET_DISCO_PROPERTY as a Hashtable inside the
      // request table.
      var request = new Request { RequestDTO = new DTORequest(new Hashtable { { Keys.ASSET_DISCO_PROPERTY, properties } }) };
      IAssetCollectorBuilder builder = new SolraBex.SolraBexBuilder(request);
      // The property set has to make the builder pick the Backup collector.
      Assert.Equal(AssetDiscoFactory.AssetCollectorType.Backup, builder.CollectorType);
      return builder.BuildAssetCollector().GetAssetDiscoData();
    }

    [Fact]
    public void CollectorReturnsTheBackupSetsOfTheDSClient()
    {
      T_CimHolder holder = Discover("s3cret");

      Assert.Null(holder.ErrorMessage);
      T_CimData jobs = holder.CimDataArray.Single(t => t.cimTableName == "BackupJob");
      Assert.Equal(2, jobs.cimRecords.Length);
      // Columns are found by name, so the test does not depend on the collector's column order.
      int name = Array.IndexOf(jobs.cimFieldNames, "JobName");
      int desc = Array.IndexOf(jobs.cimFieldNames, "SetDesc");
      int schedule = Array.IndexOf(jobs.cimFieldNames, "JobSchedule");
      T_CimRecord files = jobs.cimRecords.Single(r => r.cimValueFields[name] == "Files");
      // The set's "FileSystem" data type is reported as "File System".
      Assert.Equal("File System", files.cimValueFields[desc]);
      // The schedule column shows the set's last backup, read as Unix seconds and formatted to the
      // second.
      Assert.Equal(Utility.UnixTimeToDateTime(1700000000).ToString("yyyy-MM-dd HH:mm:ss"), files.cimValueFields[schedule]);
      T_CimData config = holder.CimDataArray.Single(t => t.cimTableName == "BackupDiscoConfig");
      Assert.Equal("4404", config.cimRecords[0].cimValueFields[Array.IndexOf(config.cimFieldNames, "Port")]);
    }

    [Fact]
    public void AssetJobRunsTheBackupCollectorAndReturnsItsTablesAsTheAssetOfThisMachine()
    {
      var job = new T_MMS_AssetJobTask
      {
        AssetJobID = 31, JobName = "Backup", Recurring = true,
        Properties = DSClient("s3cret").Cast<DictionaryEntry>().Select(e => new T_KeyValuePair { Key = (string)e.Key, Value = (string)e.Value }).ToArray()
      };

      DTOResponse response = new NALocalAssetScanner().Execute(DTORequestBuilder.BuildAssetDiscoRequest(job, "31", 0));

      Assert.Equal(DTOResponse.TYPE_ASSET_TASK, response.getTaskType());
      // The job's Recurring flag becomes SCHEDULER_RECURRING on the response.
      Assert.Equal(Keys.SCHEDULER_RECURRING, response.SchedulerType);
      Assert.Contains(response.getAssetJobResult().Single().cimData, t => t.cimTableName == "BackupJob" && t.cimRecords.Length == 2);
    }

    [Fact]
    public void CollectorReportsALogonFailureOfTheDSClient()
    {
      T_CimHolder holder = Discover("wrong");

      // On a logon failure the collector returns no tables, only the error message.
      Assert.Empty(holder.CimDataArray);
      Assert.Contains("Logon failure", holder.ErrorMessage);
    }

    [Fact]
    public void DownloaderFetchesTheInstallerWhenNoInstalledVersionIsGiven()
    {
      byte[] installer = PublishCatalog(null);

      // A null installed version still leads to a full download of the installer.
      var status = IntegratedBackupDownloader.Instance.DownloadInstaller(null, true, Environment.Is64BitOperatingSystem);

      Assert.Equal(IntegratedBackupDownloadValidator.DownLoadStatus.Success, status);
      Assert.Equal(installer, File.ReadAllBytes(Path.Combine(IntegratedBackupDownloadValidator.GetIntegratedBackupDir(), IntegratedBackupClient.InstallerZIPFileName)));
    }

    [Fact]
    public void CollectorReportsABackupSetThatHasNeverRun()
    {
      // DSClient first writes the service entry and builds the properties. The file is then
      // replaced with a single set that has no lastBackup attribute.
      var properties = DSClient("s3cret");
      File.WriteAllText(Path.Combine(Root, "DSCLIENT_STANDIN_DIR", "DSClient.xml"),
        "<DSClient port=\"4404\" user=\"admin\" password=\"s3cret\">"
        + "<BackupSet id=\"9\" name=\"New\" computer=\"HOST3\" dataType=\"FileSystem\"/>"
        + "</DSClient>");
      var request = new Request { RequestDTO = new DTORequest(new Hashtable { { Keys.ASSET_DISCO_PROPERTY, properties } }) };

      T_CimHolder holder = new SolraBex.SolraBexBuilder(request).BuildAssetCollector().GetAssetDiscoData();

      T_CimData jobs = holder.CimDataArray.Single(t => t.cimTableName == "BackupJob");
      // Assert.Single also proves that exactly one record is reported for the never-run set.
      Assert.Equal("New", Assert.Single(jobs.cimRecords).cimValueFields[Array.IndexOf(jobs.cimFieldNames, "JobName")]);
    }
  }


  /// <summary>
  /// The tests point the service stand-in at their own folder, so they run apart from the others.
  /// </summary>
  [CollectionDefinition("IntegratedBackup", DisableParallelization = true)]
  public class IntegratedBackupCollection
  {
  }
}

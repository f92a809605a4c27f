// Stand-in for the job interface of the D2D backup engine's client library (ncCoreBackupClientLib):
// backup jobs submitted to the engine on this machine and their state. Every submitted job is
// recorded as <folder>/job-<id>.txt (the folder of BackupClient's state file), one "name=value"
// per line: Type, BackupType, Destination, User, Submitted, Status, Percent, Log. The stand-in
// backs nothing up: a job whose engine is installed and has a backup destination in its applied
// configuration is recorded as Completed (100), any other one as Failed with the reason in Log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ncCoreBackupClientLib
{
    public class BackupJobClient
    {
        public const string STATUS_COMPLETED = "Completed";
        public const string STATUS_FAILED = "Failed";

        private const string FOLDER_VARIABLE = "D2D_ENGINE_STANDIN_DIR";
        private const string DESTINATION_SETTING = "MachineBackupSettings.Profile.Destination";
        private static readonly object s_lock = new object();

        /// <summary>
        /// Records the job and returns its id (1, 2, ... per state folder).
        /// </summary>
        public int SubmitJob(string jobType, string backupType, string userName)
        {
            BackupClient engine = new BackupClient();
            IntegratedBackupD2DConfig config = engine.GetConfiguration();
            string destination = config == null ? null : config.GetValue(DESTINATION_SETTING);

            Dictionary<string, string> job = new Dictionary<string, string>();
            job["Type"] = jobType;
            job["BackupType"] = backupType ?? string.Empty;
            job["User"] = userName ?? string.Empty;
            job["Destination"] = destination ?? string.Empty;
            job["Submitted"] = DateTime.Now.ToString("s");
            if (engine.ProductVersion <= new Version(0, 0, 0, 0))
            {
                job["Status"] = STATUS_FAILED;
                job["Percent"] = "0";
                job["Log"] = "The backup engine is not installed.";
            }
            else if (string.IsNullOrEmpty(destination))
            {
                job["Status"] = STATUS_FAILED;
                job["Percent"] = "0";
                job["Log"] = "No backup destination is configured.";
            }
            else
            {
                job["Status"] = STATUS_COMPLETED;
                job["Percent"] = "100";
                job["Log"] = string.Format("{0} job ({1}) to {2} completed.", jobType, job["BackupType"], destination);
            }

            lock (s_lock)
            {
                int id = 1;
                while (File.Exists(JobFile(id)))
                {
                    id++;
                }
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> entry in job)
                {
                    lines.Add(entry.Key + "=" + entry.Value.Replace("\r", " ").Replace("\n", " "));
                }
                File.WriteAllLines(JobFile(id), lines.ToArray(), Encoding.UTF8);
                return id;
            }
        }

        /// <summary>
        /// State of the job: its status, percent done and log; an unknown id throws.
        /// </summary>
        public string GetJobStatus(int jobId, out int percent, out string log)
        {
            string file = JobFile(jobId);
            if (!File.Exists(file))
            {
                throw new ArgumentException("No backup job " + jobId + ".", "jobId");
            }
            Dictionary<string, string> job = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    job[line.Substring(0, separator)] = line.Substring(separator + 1);
                }
            }
            percent = int.Parse(job["Percent"]);
            log = job["Log"];
            return job["Status"];
        }

        private static string JobFile(int id)
        {
            string folder = Environment.GetEnvironmentVariable(FOLDER_VARIABLE);
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Path.GetTempPath(), "D2DBackupEngineStandIn");
            }
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "job-" + id + ".txt");
        }
    }
}

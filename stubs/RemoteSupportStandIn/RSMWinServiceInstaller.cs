// Stand-in for the installer of the remote-support web service: InstallUtil runs it to add or
// remove the service RSMWebServer in the state file of the Service Control Manager stand-in
// (stubs/ServiceControlStandIn): <SERVICE_CONTROL_STANDIN_DIR or temp/ServiceControlStandIn>/services.txt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;

namespace RemoteSupportStandIn
{
    [RunInstaller(true)]
    public class RSMWinServiceInstaller : Installer
    {
        private const string FOLDER_VARIABLE = "SERVICE_CONTROL_STANDIN_DIR";

        /// <summary>
        /// Name|DisplayName|Status|StartMode|ServiceType|DependsOn|ProcessId|Command; the service
        /// starts automatically and has no command, so starting it only marks it Running.
        /// </summary>
        private static readonly string Record = RSMWinService.Name + "|Remote Support Web Server|Stopped|Automatic|Win32OwnProcess||0|";

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            List<string> lines = ReadOthers();
            lines.Add(Record);
            File.WriteAllLines(StatePath, lines.ToArray());
            Console.WriteLine("Installed service " + RSMWinService.Name);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            File.WriteAllLines(StatePath, ReadOthers().ToArray());
            Console.WriteLine("Removed service " + RSMWinService.Name);
        }

        private static string StatePath
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable(FOLDER_VARIABLE);
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Path.GetTempPath(), "ServiceControlStandIn");
                }
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, "services.txt");
            }
        }

        /// <summary>
        /// The state file's lines other than this service's.
        /// </summary>
        private static List<string> ReadOthers()
        {
            List<string> lines = new List<string>();
            if (File.Exists(StatePath))
            {
                foreach (string line in File.ReadAllLines(StatePath))
                {
                    if (!line.StartsWith(RSMWinService.Name + "|", StringComparison.OrdinalIgnoreCase))
                    {
                        lines.Add(line);
                    }
                }
            }
            return lines;
        }
    }
}

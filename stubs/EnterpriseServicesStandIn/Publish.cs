// Stand-in for System.EnterpriseServices.Internal.Publish (GAC registration), which throws
// NotImplementedException on Mono. The global assembly cache of this machine is the file
//   <folder>/gac.txt, where <folder> is the GAC_STANDIN_DIR environment variable, or
//   EnterpriseServicesStandIn under the temp folder when it is not set,
// one registered assembly per line: FullAssemblyName|Path.
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace System.EnterpriseServices.Internal
{
    public class Publish
    {
        private const string FOLDER_VARIABLE = "GAC_STANDIN_DIR";
        private const string STATE_FILE = "gac.txt";
        private static readonly object s_lock = new object();

        /// <summary>
        /// Registers the assembly; one already registered under the same name is replaced.
        /// Throws when the file is missing or is no assembly.
        /// </summary>
        public void GacInstall(string AssemblyPath)
        {
            string fullPath = Path.GetFullPath(AssemblyPath);
            string name = AssemblyName.GetAssemblyName(fullPath).FullName;
            lock (s_lock)
            {
                List<string> lines = ReadAll();
                lines.RemoveAll(line => line.StartsWith(name + "|", StringComparison.Ordinal));
                lines.Add(name + "|" + fullPath);
                WriteAll(lines);
            }
        }

        /// <summary>
        /// Removes the registration of the assembly at that path, if any.
        /// </summary>
        public void GacRemove(string AssemblyPath)
        {
            string fullPath = Path.GetFullPath(AssemblyPath);
            lock (s_lock)
            {
                List<string> lines = ReadAll();
                if (lines.RemoveAll(line => line.EndsWith("|" + fullPath, StringComparison.Ordinal)) > 0)
                {
                    WriteAll(lines);
                }
            }
        }

        private static string StatePath
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable(FOLDER_VARIABLE);
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Path.GetTempPath(), "EnterpriseServicesStandIn");
                }
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, STATE_FILE);
            }
        }

        private static List<string> ReadAll()
        {
            string path = StatePath;
            return File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        private static void WriteAll(List<string> lines)
        {
            File.WriteAllLines(StatePath, lines.ToArray());
        }
    }
}

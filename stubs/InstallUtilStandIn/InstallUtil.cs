// Stand-in for the .NET Framework's InstallUtil.exe (Mono's installutil takes no full paths):
// InstallUtil [/u] <assembly> runs the installers of the assembly that are marked
// [RunInstaller(true)], Install then Commit (Rollback when Install fails), or Uninstall with /u.
// Errors go to stderr and give exit code 1. The remote-support install starts it as
// <System folder>\..\Microsoft.NET\Framework\v4.0.30319\InstallUtil.exe; the README says where
// Mono looks for that path.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace InstallUtilStandIn
{
    public static class InstallUtil
    {
        public static int Main(string[] args)
        {
            bool uninstall = false;
            string path = null;
            foreach (string arg in args)
            {
                if (arg == "/u" || arg == "/uninstall")
                {
                    uninstall = true;
                }
                else
                {
                    path = arg;
                }
            }
            if (path == null)
            {
                Console.Error.WriteLine("Usage: InstallUtil [/u] <assembly>");
                return 1;
            }

            try
            {
                Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar)));
                foreach (Type type in assembly.GetTypes())
                {
                    RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                    if (run == null || !run.RunInstaller || !typeof(Installer).IsAssignableFrom(type))
                    {
                        continue;
                    }
                    Installer installer = (Installer)Activator.CreateInstance(type);
                    IDictionary state = new Hashtable();
                    if (uninstall)
                    {
                        installer.Uninstall(state);
                        continue;
                    }
                    try
                    {
                        installer.Install(state);
                    }
                    catch
                    {
                        installer.Rollback(state);
                        throw;
                    }
                    installer.Commit(state);
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}

/*
 * Checks the registry for the full .NET 4 runtime. When it is missing, runs the first
 * redistributable found in the given folder with a no-restart switch and waits up to thirty
 * minutes. Install reports every outcome through Net4InstallerProcessReturnInfo instead of
 * throwing: either the installer's own exit code or one of this class's codes, with captured
 * output and a readable message.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using log4net;
using dradaria.agent.framework;

namespace RemoteControl.NRM
{
    /// <summary>
    /// Installs the full .NET 4 runtime the remote-support services need, from the redistributable
    /// the agent keeps in its cache folder. Nothing is run when the full runtime is present.
    /// </summary>
    public class DotNet4Install
    {
        /// <summary>
        /// The class's own result codes, chosen apart from the installer exit codes that
        /// ExitCodeText names.
        /// </summary>
        public const int AlreadyInstalled = 999;
        public const int InstallerNotFound = -1;
        public const int InstallerFailedToRun = -2;

        private const string FullProfileKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        /// <summary>
        /// 1000 × 60 × 30 = 1,800,000 ms, which is thirty minutes.
        /// </summary>
        private const int InstallerTimeoutMs = 1000 * 60 * 30;

        /// <summary>
        /// Redistributable names, in the order they are looked for.
        /// </summary>
        private static readonly string[] InstallerNames = { "dotNetFx40_Full_x86_x64.exe", "dotNetFx40_Full_x86.exe", "dotNetFx40_Full_x86_x64_SC.exe" };

        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(DotNet4Install)));

        private readonly DirectoryInfo _installerDirectory;
        private readonly bool _quiet;

        /// <param name="installerDirectory">folder holding the redistributable</param>
        /// <param name="quiet">install without any user interface; otherwise show progress only</param>
        public DotNet4Install(DirectoryInfo installerDirectory, bool quiet)
        {
            _installerDirectory = installerDirectory;
            _quiet = quiet;
        }

        public Net4InstallerProcessReturnInfo Install()
        {
            Net4InstallerProcessReturnInfo info = new Net4InstallerProcessReturnInfo();
            // Checked first, so an installed runtime returns 999 before any file lookup or process
            // start.
            if (IsFullRuntimeInstalled())
            {
                info.ExitCode = AlreadyInstalled;
                info.ExitMessage = "The .NET Framework 4 full runtime is already installed.";
                return info;
            }

            // Null means none of the names in InstallerNames exists in the folder.
            string installer = FindInstaller();
            if (installer == null)
            {
                info.ExitCode = InstallerNotFound;
                info.ExitMessage = "The .NET Framework 4 installer was not found.";
                info.ErrorOutput = " Looked in " + _installerDirectory.FullName;
                return info;
            }

            try
            {
                // /q runs silently and /passive shows progress only. /norestart stops the
                // installer from rebooting, so a pending restart comes back as an exit code
                // instead.
                ProcessStartInfo startInfo = new ProcessStartInfo(installer, (_quiet ? "/q" : "/passive") + " /norestart");
                // Redirecting the output streams requires UseShellExecute to be false;
                // CreateNoWindow keeps a console window from appearing.
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                using (Process process = Process.Start(startInfo))
                {
                    // Both streams are read asynchronously so neither pipe can fill and block the
                    // installer.
                    var errorRead = process.StandardError.ReadToEndAsync();
                    info.StandartOutput = process.StandardOutput.ReadToEnd();
                    // On timeout the process is killed and its exit code is never read, so the
                    // result becomes InstallerFailedToRun.
                    if (!process.WaitForExit(InstallerTimeoutMs))
                    {
                        process.Kill();
                        info.ExitCode = InstallerFailedToRun;
                        info.ExitMessage = "The .NET Framework 4 installer did not finish in time.";
                        info.ErrorOutput = errorRead.Result;
                        return info;
                    }
                    info.ErrorOutput = errorRead.Result;
                    info.ExitCode = process.ExitCode;
                }
                // Reached only when the process exited within the time limit; the timeout path
                // returns its own message.
                info.ExitMessage = ExitCodeText(info.ExitCode);
            }
            catch (Exception e)
            {
                // Covers failures to start the process or read its streams, so no exception leaves
                // Install.
                if (logger.IsErrorEnabled) logger.ErrorFormat("DotNet4Install: running {0} failed: {1}", installer, e);
                info.ExitCode = InstallerFailedToRun;
                info.ExitMessage = "The .NET Framework 4 installer could not be run.";
                info.ErrorOutput = " " + e.Message;
            }
            return info;
        }

        /// <summary>
        /// The full profile registers itself under NDP\v4\Full; Mono's 4.5 profile is always the
        /// full framework.
        /// </summary>
        private static bool IsFullRuntimeInstalled()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(FullProfileKey))
            {
                // An Install value of 1 marks the full profile. A missing key or value falls
                // through to the Mono check.
                object install = key == null ? null : key.GetValue("Install");
                if (install != null && Convert.ToInt32(install) == 1)
                {
                    return true;
                }
            }
            // Type.GetType finds Mono.Runtime only when running on Mono.
            return Type.GetType("Mono.Runtime") != null;
        }

        private string FindInstaller()
        {
            // The first match in InstallerNames order wins. For example, if both the x86 and
            // x86_x64 files are present, the x86_x64 path is returned.
            foreach (string name in InstallerNames)
            {
                string path = Path.Combine(_installerDirectory.FullName, name);
                if (File.Exists(path))
                {
                    return path;
                }
            }
            return null;
        }

        private static string ExitCodeText(int exitCode)
        {
            switch (exitCode)
            {
                // 1614 and 3010 share the restart text. Any other code, such as 1, yields "The
                // installer failed with exit code 1."
                case 0: return "Installation completed successfully. This message indicates success.";
                case 1602: return "The user canceled installation.";
                case 1603: return "A fatal error occurred during installation.";
                case 1614:
                case 3010: return "A restart is required to complete the installation.";
                case 5100: return "The computer does not meet system requirements.";
                default: return "The installer failed with exit code " + exitCode + ".";
            }
        }
    }
}

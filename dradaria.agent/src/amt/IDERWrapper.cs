using System;
using System.Runtime.InteropServices;

namespace dradaria.agent.framework.amt
{
    /// <summary>
    /// The management engine's redirection library (imrsdk.dll), which the agent opens at start
    /// and closes at stop. Where the library is missing, the agent runs without redirection and
    /// says so in the log.
    /// </summary>
    public static class IDERWrapper
    {
        private const string LibraryName = "imrsdk.dll";
        private const string IniFileName = "imrsdk.ini";

        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(IDERWrapper)));

        private static bool initialized;

        [StructLayout(LayoutKind.Sequential)]
        private struct IMRVersion
        {
            public ushort major;
            public ushort minor;
        }

        [DllImport(LibraryName, EntryPoint = "IMR_Init", CharSet = CharSet.Ansi)]
        private static extern int IMR_Init(ref IMRVersion version, string iniFile);

        [DllImport(LibraryName, EntryPoint = "IMR_Close")]
        private static extern int IMR_Close();

        /// <summary>
        /// Opens the library; true when it is ready.
        /// </summary>
        public static bool IMRInitialize()
        {
            try
            {
                IMRVersion version = new IMRVersion();
                int result = IMR_Init(ref version, IniFileName);
                initialized = result == 0;
                if (Logger.IsInfoEnabled) { Logger.InfoFormat("IDERWrapper.IMRInitialize: result {0}, library version {1}.{2}", result, version.major, version.minor); }
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                initialized = false;
                if (Logger.IsInfoEnabled) { Logger.InfoFormat("IDERWrapper.IMRInitialize: redirection library not available ({0}).", e.Message); }
            }
            return initialized;
        }

        /// <summary>
        /// Closes the library if IMRInitialize opened it.
        /// </summary>
        public static void IMRClose()
        {
            if (!initialized)
            {
                return;
            }
            int result = IMR_Close();
            initialized = false;
            if (Logger.IsInfoEnabled) { Logger.InfoFormat("IDERWrapper.IMRClose: result {0}", result); }
        }
    }
}

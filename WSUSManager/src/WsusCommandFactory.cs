/*
 * Factories that build WSUS commands on demand. The T_Config-based ones keep the config given at
 * construction and, on every MakeCommand call, pass it with a timeout in milliseconds to a new
 * command. The cleanup factory does the same with a copy of ServerCleanupParams.
 * GroupConfigCmdFactory may return null, when its config has no complex values or the command
 * constructor throws.
 */
using System;
using dradaria.agent.framework.serverproxy;

namespace WSUSManager
{
    public abstract class WsusCommandFactory : ICommandFactory<WsusCommand>
    {
        protected T_Config _TConfig;
        /// <summary>
        /// Leaves the config null.
        /// </summary>
        protected WsusCommandFactory() : this(null) { }
        protected WsusCommandFactory(T_Config config)
        {
            _TConfig = config;
        }

        public abstract WsusCommand MakeCommand();
    }

    public class GroupConfigCmdFactory : WsusCommandFactory
    {
        /// <summary>
        /// 20 * 60 * 1000 = 1,200,000 ms, which is 20 minutes; it is cast to int where it is
        /// passed.
        /// </summary>
        private const long MAX_WSUS_SCAN_TIMEOUT = 20 * 60 * 1000;

        public GroupConfigCmdFactory(T_Config config) : base(config) { }
        
        public override WsusCommand MakeCommand()
        {
            WsusCommand wsusGrouptask = null;
            // Short-circuit order lets each test rely on the one before it; a null config, null
            // complexValues and an empty array all yield a null command.
            if (_TConfig == null || _TConfig.complexValues == null || _TConfig.complexValues.Length == 0)
            {
                WsusCommandsManager.Logger.Error("Wsus Group Configuration will not be instantiated : T_Config.complexValues are null or empty");
            }
            else
            {
                try
                {
                    wsusGrouptask = new GroupConfigCommand(_TConfig, (int)MAX_WSUS_SCAN_TIMEOUT);
                }
                catch (Exception e)
                {
                    // Only the exception message is logged, and null is returned.
                    WsusCommandsManager.Logger.Error("Wsus Group Configuration will not be instantiated - " + e.Message);
                }
            }
            return wsusGrouptask;
        }
    }

    public class ServerConfigCmdFactory : WsusCommandFactory
    {
        public ServerConfigCmdFactory(T_Config config) : base(config) { }

        public override WsusCommand MakeCommand()
        {
            // timeout means no timout
            return new WSUSServerConfigCommand(_TConfig, -1);
        }
    }

    public class CleanupCmdFactory : ICommandFactory<WsusCommand>
    {
        /// <summary>
        /// 120 * 60 * 1000 = 7,200,000 ms, which is two hours.
        /// </summary>
        private const long MAX_WSUS_SERVER_CLEANUP_TIMEOUT = 120 * 60 * 1000;

        /// <summary>
        /// ServerCleanupParams is a struct, so this is a copy; later changes to the caller's value
        /// do not reach the factory.
        /// </summary>
        private ServerCleanupParams _CleanupParams;

        public CleanupCmdFactory(ServerCleanupParams cleanupParams)
        {
            _CleanupParams = cleanupParams;
        }

        public WsusCommand MakeCommand()
        {
            return new CleanupCommand(_CleanupParams, (int)MAX_WSUS_SERVER_CLEANUP_TIMEOUT);
        }
    }

    /// <summary>
    /// Six cleanup switches; default(ServerCleanupParams) has all of them false.
    /// </summary>
    public struct ServerCleanupParams
    {
        public bool CleanupObsoleteComputers;
        public bool CleanupObsoleteUpdates;
        public bool CleanupContentFiles;
        public bool CompressUpdates;
        public bool DeclineExpiredUpdates;
        public bool DeclineSupersededUpdates;

        public ServerCleanupParams(bool cleanObsoleteComputers, bool cleanObsoleteUpdates,
                                   bool cleanContentFiles, bool compressUpdates,
                                   bool declineExpiredUpdates, bool declineSupersededUpdates)
        {
            CleanupObsoleteComputers = cleanObsoleteComputers;
            CleanupObsoleteUpdates = cleanObsoleteUpdates;
            CleanupContentFiles = cleanContentFiles;
            CompressUpdates = compressUpdates;
            DeclineExpiredUpdates = declineExpiredUpdates;
            DeclineSupersededUpdates = declineSupersededUpdates;
        }
    }

}

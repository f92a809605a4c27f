/*
 * Two singleton factories each create one command when they are constructed and hand out that same
 * object in two roles: as a WsusCommand through MakeCommand and as an asset collector through
 * BuildAssetCollector. Each factory registers itself with AssetDiscoFactory while its static
 * instance is built, so registration happens the first time the class is used. CollectorType tells
 * the discovery side which kind of data each collector supplies.
 */
using dradaria.agent.framework.AssetDiscovery;

namespace WSUSManager
{
    public class PatchDiscoCmdFactory : ICommandFactory<WsusCommand>, IAssetCollectorBuilder
    {
        /// <summary>
        /// Created once. Every MakeCommand and BuildAssetCollector call returns this same
        /// reference, not a new command.
        /// </summary>
        private PatchDiscoveryCommand _PatchDiscoCommand;

        private static PatchDiscoCmdFactory _PatchAssetFactory = new PatchDiscoCmdFactory();

        public static PatchDiscoCmdFactory Instance { get { return _PatchAssetFactory; } }

        private PatchDiscoCmdFactory()
        {
            AssetDiscoFactory.Instance.RegisterAssetCollectorBuilder(this);
            _PatchDiscoCommand = new PatchDiscoveryCommand();
        }

        #region IAssetCollectorBuilder Members

        public IAssetCollector BuildAssetCollector()
        {
            return _PatchDiscoCommand;
        }

        public AssetDiscoFactory.AssetCollectorType CollectorType
        {
            get { return AssetDiscoFactory.AssetCollectorType.WsusPatchInfo; }
        }

        #endregion

        #region ICommandFactory<WsusCommand> Members

        public WsusCommand MakeCommand()
        {
            return _PatchDiscoCommand;
        }

        #endregion
    }

    public class PatchesNeededCmdFactory : ICommandFactory<WsusCommand>, IAssetCollectorBuilder
    {
        /// <summary>
        /// Same sharing rule as the discovery factory: one PatchesNeededCommand serves both
        /// interfaces.
        /// </summary>
        private PatchesNeededCommand _PatchNeededCmd;
        
        private static PatchesNeededCmdFactory _PatchesNeededFactory = new PatchesNeededCmdFactory();
        
        public static PatchesNeededCmdFactory Instance { get { return _PatchesNeededFactory; } }

        private PatchesNeededCmdFactory()
        {
            AssetDiscoFactory.Instance.RegisterAssetCollectorBuilder(this);
            _PatchNeededCmd = new PatchesNeededCommand();
        }

        #region IAssetCollectorBuilder Members

        public IAssetCollector BuildAssetCollector()
        {
            return _PatchNeededCmd;
        }

        public AssetDiscoFactory.AssetCollectorType CollectorType
        {
            get { return AssetDiscoFactory.AssetCollectorType.WsusPatchesNeeded; }
        }

        #endregion

        #region ICommandFactory<WsusCommand> Members

        public WsusCommand MakeCommand()
        {
            return _PatchNeededCmd;
        }

        #endregion
    }
}

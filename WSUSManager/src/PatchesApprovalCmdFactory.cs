using dradaria.agent.framework.serverproxy;

namespace WSUSManager
{
    public class PatchesApprovalCmdFactory : WsusCommandFactory
    {
        public PatchesApprovalCmdFactory(T_Config config) : base(config) { }

        public override WsusCommand MakeCommand()
        {
            // timeout is 7 days which should be just huge timeout for approving process
            return new PatchesApprovalCommand(_TConfig, 7 * 24 * 60 * 60 * 1000);
        }
    }
}

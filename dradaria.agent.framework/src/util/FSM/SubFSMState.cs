/*
 * A state whose entry, after the usual base entry handling, starts an optional nested state
 * machine over a second enum type, which must be assigned through SubFSM beforehand.
 */
#region Imports


#endregion

namespace dradaria.agent.framework.util.FSM
{
    public class SubFSMState<TEnum, TSubEnum> : State<TEnum>
    {
        #region Fields

        private AbstractFSM<TSubEnum> subFSM;

        #endregion

        public SubFSMState(TEnum state) : base(state) { }


        #region Properties

        public AbstractFSM<TSubEnum> SubFSM
        {
            get { return subFSM; }
            set { subFSM = value; }
        }

        #endregion

        internal override void Enter(object[] args)
        {
            base.Enter(args);

            // With no sub-machine assigned, entering behaves like a plain state.
            if (subFSM != null)
            {
                subFSM.Start();
            }
        }

    }

}

/*
 * Exposes the base state machine's initial, error and final state fields as public read-write
 * properties, makes SetInitialState callable from outside, and raises StateChanged from the
 * OnStateChanged override.
 */
namespace dradaria.agent.framework.util.FSM
{
    public class OpenFSM<TEnum> : AbstractFSM<TEnum>
    {
        #region Properties
        public State<TEnum> InitialState 
        {
            get { return initialState; }
            set { initialState = value; }
        }

        public State<TEnum> ErrorState
        {
            get { return errorState; }
            set { errorState = value; }
        }

        public State<TEnum> FinalState
        {
            get { return finalState; }
            set { finalState = value; }
        }

        #endregion

        public void SetInitialState(TEnum state)
        {
            base.SetInitialState(state);
        }


        #region StateChanged Event Handling

        public event StateChangedEventHandler StateChanged;


        /// <summary>
        /// Listeners receive only the new state value, and with no subscribers the notification is
        /// dropped.
        /// </summary>
        protected override void OnStateChanged(TEnum newState)
        {
            if (StateChanged != null)
            {
                StateChanged(newState);
            }
        }

        #endregion StateChange Event Handling
    }
}

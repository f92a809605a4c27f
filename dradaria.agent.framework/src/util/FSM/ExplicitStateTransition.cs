namespace dradaria.agent.framework.util.FSM
{
    /// <summary>
    /// Transition to NextState, taken once ComputeExitCondition returns true. Without a
    /// ComputeExitCondition handler the transition is taken at once.
    /// </summary>
    public class ExplicitStateTransition<TEnum> : IStateTransition<TEnum>
    {
        public delegate bool ComputeExitConditionDelegate();

        public event ComputeExitConditionDelegate ComputeExitCondition;

        private State<TEnum> nextState;

        public State<TEnum> NextState
        {
            get { return nextState; }
            set { nextState = value; }
        }

        internal bool IsReady()
        {
            ComputeExitConditionDelegate condition = ComputeExitCondition;
            return condition == null || condition();
        }
    }
}

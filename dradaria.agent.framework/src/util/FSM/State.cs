using System;
using System.Collections.Generic;

namespace dradaria.agent.framework.util.FSM
{
    /// <summary>
    /// A state of an FSM: raises OnEnter when the machine enters it and holds the transitions
    /// out of it, checked in the order they were added.
    /// </summary>
    public class State<TEnum>
    {
        public delegate void OnEnterEventHandler(State<TEnum> sender, object[] args);

        public event OnEnterEventHandler OnEnter;

        private readonly TEnum state;
        private readonly List<ExplicitStateTransition<TEnum>> transitions = new List<ExplicitStateTransition<TEnum>>();

        public State(TEnum state)
        {
            this.state = state;
        }

        public TEnum EnumValue
        {
            get { return state; }
        }

        /// <summary>
        /// Creates one state per member of the enumeration TEnum.
        /// </summary>
        public static Dictionary<TEnum, State<TEnum>> CreateStates()
        {
            if (!typeof(TEnum).IsEnum)
            {
                throw new ArgumentException("Type provided must be an Enum.", "TEnum");
            }

            Dictionary<TEnum, State<TEnum>> states = new Dictionary<TEnum, State<TEnum>>();
            foreach (TEnum e in Enum.GetValues(typeof(TEnum)))
            {
                states.Add(e, new State<TEnum>(e));
            }
            return states;
        }

        public void AddTransition(ExplicitStateTransition<TEnum> transition)
        {
            if (transition == null)
            {
                throw new ArgumentNullException("transition");
            }
            transitions.Add(transition);
        }

        /// <summary>
        /// Adds a transition to next that is always taken.
        /// </summary>
        public void SetNextState(State<TEnum> next)
        {
            ExplicitStateTransition<TEnum> transition = new ExplicitStateTransition<TEnum>();
            transition.NextState = next;
            AddTransition(transition);
        }

        /// <summary>
        /// The next state of the first transition whose exit condition holds; null while none does.
        /// </summary>
        internal State<TEnum> GetNextStateIfReady()
        {
            foreach (ExplicitStateTransition<TEnum> transition in transitions)
            {
                if (transition.IsReady())
                {
                    return transition.NextState;
                }
            }
            return null;
        }

        internal virtual void Enter(params object[] args)
        {
            OnEnterEventHandler handler = OnEnter;
            if (handler != null)
            {
                handler(this, args);
            }
        }
    }
}

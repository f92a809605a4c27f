/*
 * Wraps each value of an enum type in a State object that holds the value and an OnExecute
 * handler. CreateStates builds one such object per enum value and keys it by that value.
 */
using System;
using System.Collections.Generic;

namespace dradaria.agent.framework.util.FSM2
{
    public class State<TEnum>
    {
        /// <summary>
        /// The argument is passed by ref, so a handler can replace the object that the invoker
        /// holds.
        /// </summary>
        public delegate void ExecuteEventHandler (ref System.Object arg);

        public ExecuteEventHandler OnExecute;
        
        private TEnum state;
        public TEnum EnumValue 
        { 
            get { return state; } 
        }
        
        public State(TEnum state)
        {
            this.state = state;
        }
        
        /// <summary>
        /// Creates the states from the specified enumeration (TEnum).
        /// </summary>
        /// <returns>A dictionary containing all the enums with an initialised State class</returns>
        public static Dictionary<TEnum, State<TEnum>> CreateStates()
        {
            // TEnum has no enum constraint, so the check is done at run time.
            if (!typeof(TEnum).IsEnum)
            {
                throw new ArgumentException("Type provided must be an Enum.", "TEnum");
            }
            
            Dictionary<TEnum, State<TEnum>> states = new Dictionary<TEnum, State<TEnum>>();
            Array stateValues = Enum.GetValues(typeof(TEnum));
            
            // If two enum names share a value, GetValues yields that value twice, and Add then
            // throws ArgumentException on the duplicate key.
            foreach (TEnum e in stateValues)
            {
                states.Add(e, new State<TEnum>(e));
            }

            return states;
        }
    }
}

/*
 * Builds an outer open state machine in which one state wraps an inner open state machine, then
 * starts the outer one. Both state sets come from CreateStates. The wrapping state is swapped into
 * the outer dictionary, and then each set is chained in dictionary enumeration order. The first
 * enumerated state becomes the initial state and the Completed state the final one. Each state
 * prints its enum value when entered, so the console shows the order in which outer and inner
 * states are visited.
 */
using System;
using System.Collections.Generic;

namespace dradaria.agent.framework.util.FSM
{
    class TestSubFSMStates
    {
        enum OuterStates
        {
            OuterState1,
            OuterState2_TheOneWithTheInnerFSM,
            OuterState3,
            OuterStateCompleted
        }


        enum InnerStates
        {
            InnerStateA,
            InnerStateB,
            InnerStateCompleted
        }


        static void Main(string[] args)
        {      
            OpenFSM<OuterStates> outerFSM = new OpenFSM<OuterStates>();
            OpenFSM<InnerStates> innerFSM = new OpenFSM<InnerStates>();


            Dictionary<OuterStates, State<OuterStates>> outerStates = State<OuterStates>.CreateStates();
            Dictionary<InnerStates, State<InnerStates>> innerStates = State<InnerStates>.CreateStates();


            //Find the state that has the subfsm identify it as a SubFSMState
            SubFSMState<OuterStates, InnerStates> state2 = new SubFSMState<OuterStates, InnerStates>(OuterStates.OuterState2_TheOneWithTheInnerFSM);
            // The inner machine is set to run on the same thread as the outer one.
            innerFSM.ThreadingMode = FSMThreadingMode.SameThread;
            state2.SubFSM = innerFSM;
            // This swap has to happen before the chaining and the OnEnter loops. Otherwise those
            // loops would link and subscribe the plain state that CreateStates made, not the one
            // that carries the inner machine.
            outerStates[OuterStates.OuterState2_TheOneWithTheInnerFSM] = state2;


            //Initialize the outer states
            State<OuterStates> prevOuterState = null;
            // Links each state to the one enumerated after it. The first state has no predecessor
            // and is skipped, and the last state gets no next state.
            foreach (State<OuterStates> curOuterState in outerStates.Values)
            {
                if (prevOuterState != null)
                    prevOuterState.SetNextState(curOuterState);
                prevOuterState = curOuterState;
            }


            //Initialize the inner states
            State<InnerStates> prevInnerState = null;
            foreach (State<InnerStates> curInnerState in innerStates.Values)
            {
                if (prevInnerState != null)
                    prevInnerState.SetNextState(curInnerState);
                prevInnerState = curInnerState;
            }



            // Copied to an array only so the first enumerated state can be picked by index.
            State<OuterStates>[] outerStateArray = new State<OuterStates>[outerStates.Count];
            outerStates.Values.CopyTo(outerStateArray, 0);


            State<InnerStates>[] innerStateArray = new State<InnerStates>[innerStates.Count];
            innerStates.Values.CopyTo(innerStateArray, 0);


            // Relies on the dictionary's enumeration order, which is also the order the chain was
            // built in.
            outerFSM.InitialState = outerStateArray[0];
            innerFSM.InitialState = innerStateArray[0];
            // Final states are looked up by key, so they do not depend on enumeration order.
            outerFSM.FinalState = outerStates[OuterStates.OuterStateCompleted];
            innerFSM.FinalState = innerStates[InnerStates.InnerStateCompleted];


            foreach (State<OuterStates> os in outerStates.Values)
            {
                os.OnEnter += new State<OuterStates>.OnEnterEventHandler(s_OnEnter);
            }
            foreach (State<InnerStates> ins in innerStates.Values)
            {
                ins.OnEnter += new State<InnerStates>.OnEnterEventHandler(s_OnEnter);
            }



            outerFSM.Start();

            System.Console.WriteLine("Done");
            System.Console.ReadLine();
        }
        /// <summary>
        /// There are two overloads, one per enum. Each delegate constructor above binds the one
        /// whose State&lt;T&gt; parameter matches its own type.
        /// </summary>
        static void s_OnEnter(State<OuterStates> sender, object[] args)
        {
            System.Console.WriteLine(sender.EnumValue.ToString());
        }

        static void s_OnEnter(State<InnerStates> sender, object[] args)
        {
            System.Console.WriteLine(sender.EnumValue.ToString());
        }
    }
}

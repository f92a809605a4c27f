/*
 * Prints the EnumValue of each state that State<T>.CreateStates returns for the three-member
 * Whatever enum, as a quick check of that factory.
 */
using System;
using System.Collections.Generic;

namespace dradaria.agent.framework.util.FSM
{
    class TestStateDotCreateStates
    {
        enum Whatever
        {
            State1,
            State2,
            State3
        }


        static void Main(string[] args)
        {
            Dictionary<Whatever, State<Whatever>> states = State<Whatever>.CreateStates();
            foreach (State<Whatever> state in states.Values)
            {
                System.Console.WriteLine(state.EnumValue.ToString());
            }


            System.Console.WriteLine("Done");
            System.Console.ReadLine();
        }
    }
}

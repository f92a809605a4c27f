/*
 * Console test of an open state machine with s1 as its initial state and s2 as its final state,
 * where StateChanged prints each new state. The s1-to-s2 transition condition always returns true,
 * so the move to s2 does not wait for y. Setting y after the 2.5-second sleep has no effect on the
 * machine.
 */
using System;
using dradaria.agent.framework.util.FSM;


namespace dradaria.agent.framework.util.FSM
{
	internal class TestOpenFSM
	{
		private static void Main( string[] args )
		{
			TestOpenFSM tof = new TestOpenFSM(); 
			tof.DoTest();

			System.Console.WriteLine("Done");
			System.Console.ReadLine();
		}

		private enum test { s1, s2 };

		private int x = 1;
		private int y = 2;

		private void DoTest()
		{
			OpenFSM<test> fsm = new OpenFSM<test>();

			State<test> s1 = new State<test>( test.s1 );
			s1.OnEnter += new State<test>.OnEnterEventHandler(s1_OnEnter);

			State<test> s2 = new State<test>( test.s2 );
			s2.OnEnter += new State<test>.OnEnterEventHandler(s2_OnEnter);

			ExplicitStateTransition<test> transitionFromS1ToS2 = new ExplicitStateTransition<test>();
			transitionFromS1ToS2.NextState = s2;
			transitionFromS1ToS2.ComputeExitCondition += new ExplicitStateTransition<test>.ComputeExitConditionDelegate(transitionFromS1ToS2_ComputeExitCondition);

			s1.AddTransition( transitionFromS1ToS2 );
			// Both ends must be set before Start, so the machine knows where to begin and which
			// state finishes it.
			fsm.InitialState = s1;
			fsm.FinalState = s2;
			fsm.ThreadingMode = FSMThreadingMode.NewThread;

			fsm.StateChanged += new OpenFSM<test>.StateChangedEventHandler(fsm_StateChanged);


			fsm.Start();

			System.Threading.Thread.Sleep( 2500 );

			System.Console.WriteLine("Program setting y = 1");
			y = 1;
		}



		private void fsm_StateChanged(test newState)
		{
			System.Console.WriteLine("New stage = "+newState.ToString());
		}


		/// <summary>
		/// A constant true, so s1 is left for s2 with no outside input.
		/// </summary>
		private bool transitionFromS1ToS2_ComputeExitCondition()
		{
			return true;
		}


		private void s1_OnEnter(State<test> sender, object[] args)
		{
			System.Console.WriteLine("s1");
		}


		private void s2_OnEnter(State<test> sender, object[] args)
		{
			System.Console.WriteLine("s2");
		}

	}
}

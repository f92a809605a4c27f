/*
 * Console test that runs a closed state machine on a background thread and changes its transition
 * input from the main thread. The machine starts in s1. Its only transition compares x with y,
 * which start at 1 and 2, so it stays false until Main sets Y to 1 after 2.5 seconds.
 */
using System;
using dradaria.agent.framework.util.FSM;

namespace dradaria.agent.framework.util.FSM
{
	internal class TestClosedFSM
	{
		private static void Main( string[] args )
		{
			MyTestFSM tcf = new MyTestFSM(); 
			System.Threading.Thread fsmThread = new System.Threading.Thread( new System.Threading.ThreadStart( delegate() { tcf.Start(); } ) );
			// As a background thread, it does not keep the process alive once Main returns after
			// ReadLine.
			fsmThread.IsBackground = true;
			fsmThread.Start();

			System.Threading.Thread.Sleep( 2500 );

			System.Console.WriteLine("Program setting y = 1");
			tcf.Y = 1;

			System.Console.WriteLine("Done");
			System.Console.ReadLine();
		}

		private enum test { s1, s2 };


		private class MyTestFSM: ClosedFSM<test>
		{
			private int x = 1;
			/// <summary>
			/// Volatile, so the machine's thread sees the value 1 that the main thread writes.
			/// </summary>
			private volatile int y = 2;

			public int X
			{
				get { return x; }
				set { x = value; }
			}

			public int Y
			{
				get { return y; }
				set { y = value; }
			}

			protected override void Setup()
			{			
				State<test> s1 = new State<test>( test.s1 );
				s1.OnEnter += new State<test>.OnEnterEventHandler(s1_OnEnter);

				State<test> s2 = new State<test>( test.s2 );
				s2.OnEnter += new State<test>.OnEnterEventHandler(s2_OnEnter);

				ExplicitStateTransition<test> transitionFromS1ToS2 = new ExplicitStateTransition<test>();
				transitionFromS1ToS2.NextState = s2;
				transitionFromS1ToS2.ComputeExitCondition += new ExplicitStateTransition<test>.ComputeExitConditionDelegate(transitionFromS1ToS2_ComputeExitCondition);

				s1.AddTransition( transitionFromS1ToS2 );
				
				//Set the initial state
				initialState = s1;
			}


			private void s1_OnEnter(State<test> sender, object[] args)
			{
				System.Console.WriteLine("s1");
			}


			private void s2_OnEnter(State<test> sender, object[] args)
			{
				System.Console.WriteLine("s2");
			}



			/// <summary>
			/// True only when x equals y. With x fixed at 1, that means after Y is set to 1.
			/// </summary>
			private bool transitionFromS1ToS2_ComputeExitCondition()
			{
				return (x==y);
			}
		}

	}
}

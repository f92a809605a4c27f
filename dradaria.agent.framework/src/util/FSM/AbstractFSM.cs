/*
 * Runs a state machine whose states are registered by enum value and which advances by polling.
 * Start makes the initial state current. DoWork then enters the current state, polls it once a
 * second for a successor, and switches to that successor, stopping once the final state is
 * entered. Every switch goes through the CurrentState setter, which calls the subclass's
 * OnStateChanged. An exception moves the machine to the error state, if one is set, and ends the
 * loop. The loop runs on the caller's thread or on a new STA thread, depending on ThreadingMode.
 */
using System;
using System.Collections.Generic;
using System.Threading;
namespace dradaria.agent.framework.util.FSM {
	public abstract class AbstractFSM<TEnum> {
		protected AgentLog logger;

		public AgentLog Logger {
			get { return logger; }
			set { logger = value; }
		}


		public void AddState(State<TEnum> state) {
			// Dictionary.Add throws ArgumentException when a second state has the same enum value.
			states.Add(state.EnumValue, state);
		}
		protected State<TEnum> initialState;
		protected State<TEnum> currentState;

		protected State<TEnum> errorState;
		protected State<TEnum> finalState;

		protected State<TEnum> CurrentState {
			get { return currentState; }
			// The hook runs before the field changes, so currentState still holds the outgoing
			// state. A null value throws here.
			set {
				OnStateChanged(value.EnumValue);
				currentState = value;
			}
		}
		protected void SetInitialState(TEnum state) {
			// Throws KeyNotFoundException unless AddState was called with this value first.
			initialState = states[state];
		}

		public State<TEnum> GetCurrentState() {
			return currentState;
		}

		protected Dictionary<TEnum, State<TEnum>> states = new Dictionary<TEnum, State<TEnum>>();

		public delegate void StateChangedEventHandler(TEnum newState);

		protected abstract void OnStateChanged(TEnum newState);

		private Thread workerThread;

		private FSMThreadingMode threadingMode = FSMThreadingMode.SameThread;
		public FSMThreadingMode ThreadingMode {
			get { return threadingMode; }
			set { threadingMode = value; }
		}

		public AbstractFSM() {

		}

		private void DoWork() {
			try {
				while (true) {
					if (currentState != null) {
						currentState.Enter(null);
						if (currentState == finalState) {
							break;
						}

						State<TEnum> nextState = null;
						while ((nextState = currentState.GetNextStateIfReady()) == null) {
							Thread.Sleep(1000);
						}
						if (nextState != null) {
							CurrentState = nextState;
						}
					}
				}
			}
			catch (ThreadAbortException) {
				// Raised by Stop's Thread.Abort on the worker thread; the machine then ends
				// without entering the error state.
				if (logger != null && logger.IsDebugEnabled) logger.Debug("ThreadAbortException caught.");
				//eat this exception but quit out.
			}
			catch (Exception ex) {
				if (logger != null && logger.IsDebugEnabled) {
					logger.Debug(ex.Message);
					logger.Debug(ex.StackTrace);
				}
				// The error state is made current and entered once with the exception, and the
				// loop does not resume.
				if (errorState != null) {
					CurrentState = errorState;
					currentState.Enter(ex);
				}
				else {
					if (logger != null && logger.IsDebugEnabled) Console.WriteLine("No error state defined.");
				}
			}
			finally {
				Console.WriteLine("FDM.DoWork main try/catch/finally is terminating.");
			}
		}

		public void Start() {
			if (currentState == null) {
				// Only a Start with no current state applies the initial state. SetInitialState
				// must have run before this, or the setter dereferences null.
				CurrentState = initialState;
			}
			// In SameThread mode, Start blocks until the final state is entered or an exception
			// ends DoWork. In that mode Stop has no thread to abort.
			if (threadingMode == FSMThreadingMode.SameThread) {
				DoWork();
			}
			else {
				workerThread = new Thread(DoWork);
				workerThread.SetApartmentState(ApartmentState.STA);
				workerThread.Start();
			}
		}

		public void Stop() {
			if (workerThread != null) workerThread.Abort();
		}
	}
}

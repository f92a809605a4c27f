/*
 * Provides a completion signal: one thread calls Completed, and other threads block in Wait until
 * that happens or a timeout expires. A volatile flag records completion, and an AutoResetEvent
 * wakes a blocked waiter. Reset clears only the flag.
 */
using System;
using System.Threading;
namespace dradaria.agent.framework.util {
	public class DelegateWait {
		private AutoResetEvent eventTrigger = new AutoResetEvent(false);
		private volatile bool completed = false;


		public void Completed() {
			completed = true;
			if (eventTrigger != null) eventTrigger.Set();
		}
		public bool Wait(int millisecondsTimeout) {
			if (completed) {
				return true;
			}

			// This clears any stale signal. The flag is checked again right after, so a Completed
			// call that lands between the first check and this reset still returns true.
			eventTrigger.Reset();
			if (completed) {
				return true;
			}
			return eventTrigger.WaitOne(millisecondsTimeout, false);
		}
		public bool Wait() {
			if (completed) {
				return true;
			}
			eventTrigger.Reset();
			if (completed) {
				return true;
			}
			return eventTrigger.WaitOne(-1, false);
		}

		public void Reset() {
			completed = false;
		}
		class DelegateWaitTest {
			static void Main(string[] args) {
				System.Console.WriteLine("Test Started");
				DelegateWait SUT = new DelegateWait();
				SUT.Completed();
				SUT.Wait(5000);
				System.Console.WriteLine("Done");
				System.Console.ReadLine();

			}
		}
	}
}

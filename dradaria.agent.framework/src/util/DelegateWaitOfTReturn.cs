/*
 * Adds a result slot to DelegateWait: Completed(value) stores the result before signalling, so a
 * released waiter can read ReturnValue.
 */
using dradaria.agent.framework.util;
namespace dradaria.agent.framework.util {
	public class DelegateWait<TReturn> : DelegateWait {
		private TReturn returnValue;
		public TReturn ReturnValue {
			get { return returnValue; }
			set { returnValue = value; }
		}
		public void Completed(TReturn returnValue) {
			this.returnValue = returnValue;
			this.Completed();
		}
	}
}

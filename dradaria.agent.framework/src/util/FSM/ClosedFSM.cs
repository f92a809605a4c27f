/*
 * Base for state machines that build their states in Setup, which the base constructor calls.
 */
namespace dradaria.agent.framework.util.FSM {
	public abstract class ClosedFSM<TEnum> : AbstractFSM<TEnum> {

		protected abstract void Setup();

		protected override void OnStateChanged(TEnum newState) {
		}

		public ClosedFSM() {
			Setup();
		}
	}

}

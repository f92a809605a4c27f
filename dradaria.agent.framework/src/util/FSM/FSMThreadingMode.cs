/*
 * Two threading choices for a state machine: NewThread (0) and SameThread (1).
 */
namespace dradaria.agent.framework.util.FSM
{
    public enum FSMThreadingMode
    {
        NewThread = 0,
        SameThread = 1
    }
}

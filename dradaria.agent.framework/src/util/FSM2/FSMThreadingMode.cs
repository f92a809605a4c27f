/*
 * Same names and values as the FSM enum, but a distinct type, so converting between them needs a
 * cast.
 */
namespace dradaria.agent.framework.util.FSM2
{
    public enum FSMThreadingMode
    {
        NewThread = 0,
        SameThread = 1
    }
}

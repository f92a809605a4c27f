/*
 * A transition exposes only the state it leads to, typed by TEnum.
 */
namespace dradaria.agent.framework.util.FSM
{
    internal interface IStateTransition<TEnum>
    {
        State<TEnum> NextState { get; }
    }
}

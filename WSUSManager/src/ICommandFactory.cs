/*
 * Abstraction for producing new commands of one SemiSynchCommand-derived type.
 */
using dradaria.agent.framework.serverproxy;
using log4net;
namespace WSUSManager
{
    public interface ICommandFactory<T> where T : dradaria.agent.framework.util.SemiSynchCommand
    {
        T MakeCommand();
    }
}

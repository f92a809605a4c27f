/*
 * A parameterless void callback, raised when an interval elapses.
 */
namespace dradaria.agent.framework.util
{
	public delegate void IntervalElapsedEventHandler();
}

/*
 * Callback types: one with no arguments, one passing a single result.
 */
namespace dradaria.agent.framework.util
{
	public delegate void Notification();

	// One argument.
	public delegate void Notification<TResult>(TResult result);
}

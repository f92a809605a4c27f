namespace dradaria.agent.framework.util
{
	/// <summary>
	/// Work handed to a TriggeredThreadUsingDelegates worker; arg is the enqueued argument.
	/// </summary>
	public delegate void ExecuteTaskDelegate(object arg);
}

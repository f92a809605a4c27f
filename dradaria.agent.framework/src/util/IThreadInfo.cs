/*
 * Contract for a named thread that can be started, watched against a maximum ping interval,
 * interrupted or aborted.
 */
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.util
{
	public interface IThreadInfo
	{
		void Abort();
		bool Interrupt();
		string Name { get; }
		void StartThread();
		void StartWatching();
		void StopWatching();
		int PingMaxIntervalMilliseconds { get; set; }
	}
}

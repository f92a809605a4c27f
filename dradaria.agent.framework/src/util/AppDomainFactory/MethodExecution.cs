using System;

namespace dradaria.agent.framework.util.AppDomainFactory
{
	/// <summary>
	/// Base of objects whose methods are called from another application domain or process
	/// through remoting. They are published as singletons, so their lease never expires.
	/// </summary>
	public abstract class MethodExecution : MarshalByRefObject
	{
		/// <summary>
		/// No lease: the object lives as long as its domain.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}

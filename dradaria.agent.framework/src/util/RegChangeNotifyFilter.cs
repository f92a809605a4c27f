using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Permissions;

//Namespace should reflect folder location, but according to coding conventions it should be lower case.
namespace dradaria.agent.framework.util
{
	#region Enumererations

	/// <summary>
	/// Each value takes its own bit, so filters combine with bitwise OR.
	/// </summary>
	[Flags()]
	public enum RegChangeNotifyFilter : int
	{
		Key = (1 << 0),
		Attribute = (1 << 1),
		Value = (1 << 2),
		Security = (1 << 3)
	}

	#endregion
}

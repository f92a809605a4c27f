using System;

namespace dradaria.agent.framework.rpc
{
    /// <summary>
    /// Thrown when a server call is attempted while the scan task session is invalid.
    /// </summary>
    [Serializable]
    public class InvalidSessionException : Exception
    {
        public InvalidSessionException()
            : base("The agent session is invalid.")
        {
        }
    }
}

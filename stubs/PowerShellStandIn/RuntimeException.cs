// Stand-in for Windows PowerShell (System.Management.Automation.RuntimeException): a script error,
// thrown by Invoke when a script stops with a terminating error.
namespace System.Management.Automation
{
    [Serializable]
    public class RuntimeException : Exception
    {
        internal RuntimeException(string message)
            : base(message)
        {
        }

        internal RuntimeException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

/*
 * Declares the framework's exception hierarchy: GenericException derives from System.Exception and
 * every other type here derives from it, so one catch of GenericException covers them all. None of
 * the types adds members; each only passes the message and inner exception to its base through the
 * three usual constructors, so the type alone tells a handler which case occurred.
 * FileDownloader.DownloadFile reports every download failure as a plain GenericException.
 */
using System;

namespace dradaria.agent.framework.exception
{
    [Serializable()]
    public class GenericException : System.Exception
    {
        public GenericException() : base() { }
        public GenericException(string message) : base(message) { }
        public GenericException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Carries no extra fields, so a caller that needs to know which parameter was missing must put
    /// it in the message.
    /// </summary>
    [Serializable()]
    public class MissingParameterException: GenericException
    {
        public MissingParameterException() : base() { }
        public MissingParameterException(string message) : base(message) { }
        public MissingParameterException(string message, Exception innerException) : base(message, innerException) { }
    }
    
    [Serializable()]
    public class InvalidParameterException: GenericException
    {
        public InvalidParameterException() : base() { }
        public InvalidParameterException(string message) : base(message) { }
        public InvalidParameterException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Only its type sets it apart from other GenericException cases; it holds no retry delay or
    /// other state.
    /// </summary>
    [Serializable()]
    public class WaitForNextPollingException : GenericException
    {
        public WaitForNextPollingException() : base() { }
        public WaitForNextPollingException(string message) : base(message) { }
        public WaitForNextPollingException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// A type with this same simple name also exists in dradaria.agent.framework.wmi.exception,
    /// derived from WMIGenericException. The two are unrelated types, so a catch for one never
    /// catches the other, and code that imports both namespaces must qualify the name.
    /// </summary>
    [Serializable()]
    public class WMIAccessDenyException : GenericException
    {
        public WMIAccessDenyException() : base() { }
        public WMIAccessDenyException(string message) : base(message) { }
        public WMIAccessDenyException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Like WMIAccessDenyException, this class shares its name with an unrelated type in the
    /// wmi.exception namespace.
    /// </summary>
    [Serializable()]
    public class WMIUnreachableException : GenericException
    {
        public WMIUnreachableException() : base() { }
        public WMIUnreachableException(string message) : base(message) { }
        public WMIUnreachableException(string message, Exception innerException) : base(message, innerException) { }
    }

    [Serializable()]
    public class WMIRecipeMathLogicOpException : GenericException
    {
        public WMIRecipeMathLogicOpException() : base() { }
        public WMIRecipeMathLogicOpException(string message) : base(message) { }
        public WMIRecipeMathLogicOpException(string message, Exception innerException) : base(message, innerException) { }
    }

    [Serializable()]
    public class WMINoInstanceFoundException : GenericException
    {
        public WMINoInstanceFoundException() : base() { }
        public WMINoInstanceFoundException(string message) : base(message) { }
        public WMINoInstanceFoundException(string message, Exception innerException) : base(message, innerException) { }
    }

    [Serializable()]
    public class WMINullPropertyValueException : GenericException
    {
        public WMINullPropertyValueException() : base() { }
        public WMINullPropertyValueException(string message) : base(message) { }
        public WMINullPropertyValueException(string message, Exception innerException) : base(message, innerException) { }
    }

    //exception thrown when the .NEt based COM library tries to install an update
    //used to determine when an update into was actually started.
    [Serializable()]
    public class InstallNotStartedException : GenericException
    {
        public InstallNotStartedException() : base() { }
        public InstallNotStartedException(string message) : base(message) { }
        public InstallNotStartedException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Only the type signals that special handling is needed; any details of the underlying COM
    /// error must travel in the message or the inner exception.
    /// </summary>
    [Serializable()]
    public class COMExceptionSpecialHandlingRequired : GenericException
    {
        public COMExceptionSpecialHandlingRequired() : base() { }
        public COMExceptionSpecialHandlingRequired(string message) : base(message) { }
        public COMExceptionSpecialHandlingRequired(string message, Exception innerException) : base(message, innerException) { }
    }
}

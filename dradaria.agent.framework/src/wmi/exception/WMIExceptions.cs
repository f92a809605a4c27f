/*
 * Declares a second, separate exception hierarchy rooted at WMIGenericException, which derives
 * directly from System.Exception and not from GenericException in
 * dradaria.agent.framework.exception. A catch for GenericException therefore catches none of
 * these, and a catch for WMIGenericException catches none of those. Each subclass only passes the
 * message and inner exception through three constructors, so handlers tell the cases apart by type
 * alone.
 */
using System;

namespace dradaria.agent.framework.wmi.exception
{
    /// <summary>
    /// Catching this type covers every other exception type declared in this file.
    /// </summary>
    [Serializable()]
    public class WMIGenericException : System.Exception
    {
        public WMIGenericException() : base() { }
        public WMIGenericException(string message) : base(message) { }
        public WMIGenericException(string message, Exception innerException) : base(message, innerException) { }
    }

    [Serializable()]
    public class WMIInvalidParameterException : WMIGenericException
    {
        public WMIInvalidParameterException() : base() { }
        public WMIInvalidParameterException(string message) : base(message) { }
        public WMIInvalidParameterException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Parallel to WaitForNextPollingException in the other hierarchy, but not related to it by
    /// inheritance.
    /// </summary>
    [Serializable()]
    public class WMIWaitForNextPollingException : WMIGenericException
    {
        public WMIWaitForNextPollingException() : base() { }
        public WMIWaitForNextPollingException(string message) : base(message) { }
        public WMIWaitForNextPollingException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Shares its simple name with an unrelated class in dradaria.agent.framework.exception. A file
    /// that imports both namespaces must qualify the name, or the reference is ambiguous.
    /// </summary>
    [Serializable()]
    public class WMIAccessDenyException : WMIGenericException
    {
        public WMIAccessDenyException() : base() { }
        public WMIAccessDenyException(string message) : base(message) { }
        public WMIAccessDenyException(string message, Exception innerException) : base(message, innerException) { }
    }


    /// <summary>
    /// Has the same name clash as WMIAccessDenyException, so the two WMIUnreachableException types
    /// cannot stand in for each other in a catch clause.
    /// </summary>
    [Serializable()]
    public class WMIUnreachableException : WMIGenericException
    {
        public WMIUnreachableException() : base() { }
        public WMIUnreachableException(string message) : base(message) { }
        public WMIUnreachableException(string message, Exception innerException) : base(message, innerException) { }
    }

    [Serializable()]
    public class WMIRecipeMathLogicOpException : WMIGenericException
    {
        public WMIRecipeMathLogicOpException() : base() { }
        public WMIRecipeMathLogicOpException(string message) : base(message) { }
        public WMIRecipeMathLogicOpException(string message, Exception innerException) : base(message, innerException) { }
    }

    [Serializable()]
    public class WMINoInstanceFoundException : WMIGenericException
    {
        public WMINoInstanceFoundException() : base() { }
        public WMINoInstanceFoundException(string message) : base(message) { }
        public WMINoInstanceFoundException(string message, Exception innerException) : base(message, innerException) { }
    }

    [Serializable()]
    public class WMINullPropertyValueException : WMIGenericException
    {
        public WMINullPropertyValueException() : base() { }
        public WMINullPropertyValueException(string message) : base(message) { }
        public WMINullPropertyValueException(string message, Exception innerException) : base(message, innerException) { }
    }
}

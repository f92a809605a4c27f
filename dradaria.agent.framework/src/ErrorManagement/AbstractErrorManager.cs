/*
 * Tracks error statistics for each value of an enum error type. Derived classes supply the handler
 * for a key and the full set of handlers, and this base class reads or clears them under one
 * shared lock. The constructor throws ArgumentException at run time if the type argument is not an
 * enum.
 */
using System.Collections.Generic;
using System;
namespace dradaria.agent.framework.ErrorManagement
{
      public abstract class AbstractErrorManager<T_ErrorType>
    {
        /// <summary>
        /// Protected, so derived classes can take the same lock when they change the handlers these
        /// methods reach.
        /// </summary>
        protected object errorHandlersDictionaryLock = new object();
        
        public AbstractErrorManager()
        {
            if (!typeof(T_ErrorType).IsEnum)
                throw new ArgumentException("Type provided must be an Enum.", "T_ErrorType");
        }

        public int GetErrorCount(T_ErrorType errorType)
        {
            int result = 0;
            lock (errorHandlersDictionaryLock)
            {
                // The lookup and the read happen under one lock, so the count comes from the same
                // handler that was found.
                IErrorStatisticsHandler handler = GetHandler(errorType);
                result = handler.Count;
            }
            return result;
        }

        public void Clear(T_ErrorType errorType)
        {
            lock (errorHandlersDictionaryLock)
            {
                IErrorStatisticsHandler handler = GetHandler(errorType);
                handler.Clear();
            }
        }

        public void ClearAll()
        {
            lock (errorHandlersDictionaryLock)
            {
                // The handlers are enumerated inside the lock, so no other locked call runs while
                // they are cleared.
                IEnumerable<IErrorStatisticsHandler> errorStatisticsHandlers = GetErrorStatisticsHandlers();
                foreach (IErrorStatisticsHandler handler in errorStatisticsHandlers)
                {
                    handler.Clear();
                }
            }
        }

        public bool IsThresholdExceeded(T_ErrorType errorType)
        {
            bool result = false;
            lock (errorHandlersDictionaryLock)
            {
                IErrorStatisticsHandler handler = GetHandler(errorType);
                result = handler.IsThresholdExceeded;
            }
            return result;
        }

        public ErrorInfo GetCurrentError(T_ErrorType errorType)
        {
            ErrorInfo errorInfo;
            lock (errorHandlersDictionaryLock)
            {
                IErrorStatisticsHandler handler = GetHandler(errorType);
                errorInfo = handler.CurrentError;
            }
            return errorInfo;
        }
        /// <summary>
        /// Every call here runs while errorHandlersDictionaryLock is held.
        /// </summary>
        protected abstract IErrorStatisticsHandler GetHandler(T_ErrorType key);
        protected abstract IEnumerable<IErrorStatisticsHandler> GetErrorStatisticsHandlers();
    }
}

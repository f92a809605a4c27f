/*
 * Records an error message together with the time it occurred, both fixed at construction and
 * exposed read-only.
 */
using System;

namespace dradaria.agent.framework.ErrorManagement
{
    public class ErrorInfo
    {
        private DateTime timeOccurred;
        private string errorMessage;

        public DateTime TimeOccurred
        {
            get { return timeOccurred; }
        }

        public string ErrorMessage
        {
            get { return errorMessage; }
        }

        public ErrorInfo(DateTime timeOccurred, string errorMessage)
        {
            this.timeOccurred = timeOccurred;
            this.errorMessage = errorMessage;
        }
    }
}

/*
 * Defines an Exception subclass that carries a message and, optionally, the inner exception that
 * caused it.
 */
using System;


namespace dradaria.agent.framework.Communication
{
    public class RepositoryResourceDownloadException : Exception
    {
        public RepositoryResourceDownloadException(string message) : base(message) { }
        public RepositoryResourceDownloadException(string message, Exception innerException) : base(message, innerException) { }
    }
}

// Stand-in for the Event Log reader (System.Diagnostics.Eventing.Reader.EventRecord), absent in Mono: one event
// as the reader returns it.
using System.Security.Principal;

namespace System.Diagnostics.Eventing.Reader
{
    public abstract class EventRecord : IDisposable
    {
        public abstract int Id { get; }
        public abstract byte? Level { get; }
        public abstract int? Task { get; }
        public abstract long? Keywords { get; }
        public abstract long? RecordId { get; }
        public abstract string ProviderName { get; }
        public abstract Guid? ProviderId { get; }
        public abstract string LogName { get; }
        public abstract string MachineName { get; }
        public abstract SecurityIdentifier UserId { get; }
        public abstract DateTime? TimeCreated { get; }
        public abstract string TaskDisplayName { get; }

        public abstract string FormatDescription();

        /// <summary>
        /// The .NET class also has a protected virtual Dispose(bool) for subclasses; this stub does
        /// not.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}

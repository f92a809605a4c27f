// Stands in for the management server's push channel: one BOSH session of an agent.
namespace ManagementServer
{
    /// <summary>
    /// A BOSH session: the appliance that signed in on it, how long a poll may be held, and the
    /// request id of the newest request, which releases any older request still held.
    /// </summary>
    public class BoshSession
    {
        public BoshSession(string id, int waitSeconds)
        {
            this.Id = id;
            this.WaitSeconds = waitSeconds;
        }

        public string Id { get; private set; }

        public int WaitSeconds { get; private set; }

        /// <summary>
        /// Appliance id of the user that authenticated; 0 before authentication.
        /// </summary>
        public int ApplianceId { get; set; }

        public long LatestRid { get; set; }
    }
}

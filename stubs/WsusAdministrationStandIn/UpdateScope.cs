// Stands in for the update server administration API (Microsoft.UpdateServices.Administration); backed by the update server data file.
using System;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>
    /// Limits GetUpdates to the updates that arrived on the server within the two dates
    /// (both ends included).
    /// </summary>
    public class UpdateScope
    {
        public UpdateScope()
        {
            FromArrivalDate = DateTime.MinValue;
            ToArrivalDate = DateTime.MaxValue;
        }

        public DateTime FromArrivalDate { get; set; }

        public DateTime ToArrivalDate { get; set; }
    }
}

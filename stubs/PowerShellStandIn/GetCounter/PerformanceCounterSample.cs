// Stand-in for Windows PowerShell (Microsoft.PowerShell.Commands.GetCounter.PerformanceCounterSample):
// one performance counter value Get-Counter took.
using System;

namespace Microsoft.PowerShell.Commands.GetCounter
{
    public class PerformanceCounterSample
    {
        public string Path { get; set; }

        public ulong RawValue { get; set; }

        public double CookedValue { get; set; }

        public DateTime Timestamp { get; set; }
    }
}

// Stand-in for Windows PowerShell (Microsoft.PowerShell.Commands.GetCounter.PerformanceCounterSampleSet):
// the samples Get-Counter takes at one time.
using System;

namespace Microsoft.PowerShell.Commands.GetCounter
{
    public class PerformanceCounterSampleSet
    {
        public DateTime Timestamp { get; set; }

        public PerformanceCounterSample[] CounterSamples { get; set; }
    }
}

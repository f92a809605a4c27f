/*
 * Plain data holders: a scan detail's state-processing flags and previous state, plus threshold
 * bands that each map a low/high decimal pair to an integer state.
 */
using System.Collections.Generic;

namespace dradaria.agent.framework.Selfhealing
{
    public class ThresholdParams
    {
        public string ScanDetail_Name;
        public bool Processforstate;
        public bool Monitoringtypeon = false;
        public int PreviousState;
        public List<Threshold> ThresholdValues;
    }

    public class Threshold
    {
        public decimal valueLow;

        public decimal valueHigh;

        public int state;

    }
}

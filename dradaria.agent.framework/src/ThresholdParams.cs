/*
 * Plain data holders for a named set of flags and a previous state, plus value ranges that each
 * map to a state.
 */
using System.Collections.Generic;

namespace dradaria.agent.framework
{
    public class ThresholdParams
    {
        public string ScanDetail_Name = null;
        public bool Processforstate = false;
        public bool Monitoringtypeon = false;
        public int PreviousState;
        /// <summary>
        /// Starts null, so callers must assign a list before use.
        /// </summary>
        public List<Threshold> ThresholdValues;
    }

    public class Threshold
    {
        public decimal valueLow;
        public decimal valueHigh;
        public int state;
    }
}

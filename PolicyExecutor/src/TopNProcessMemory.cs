/*
 * Samples a process working-set performance counter through the inherited script runner and
 * returns the top entries as an object collection plus the integer Result. Validation requires
 * display text for all five inputs. Execute builds the list in the order Computer, PerfCntr,
 * SampleInterval, MaxSample, Count, then the outputs, and sends it to ExecuteDebug. The counter
 * path does not come from the designer: it is rebuilt from two index lookups on every run and
 * written into PerfCntr before that argument is read.
 */
using System;
using System.Activities;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class TopNProcessMemory : ScriptActivity
    {
        public TopNProcessMemory()
        {
            this.DisplayName = "Get Top N Process By Memory (Working Set)";
            // Only the designer's display text is set here, which satisfies the PerfCntr check in
            // CacheMetadata; the value actually passed is composed in Execute.
            PerfCntr_DisplayArg = "\\Process(*)\\Working Set";
        }

		public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }

        public InArgument<string> PerfCntr { get; set; }
        public string PerfCntr_DisplayArg { get; set; }
        public InArgument<object> PerfCntr_Item { get; set; }
        public string PerfCntr_ItemProp { get; set; }

        public InArgument<string> SampleInterval { get; set; }
        public string SampleInterval_DisplayArg { get; set; }
        public InArgument<object> SampleInterval_Item { get; set; }
        public string SampleInterval_ItemProp { get; set; }

        public InArgument<string> MaxSample { get; set; }
        public string MaxSample_DisplayArg { get; set; }
        public InArgument<object> MaxSample_Item { get; set; }
        public string MaxSample_ItemProp { get; set; }

        public InArgument<double> Count { get; set; }
        public string Count_DisplayArg { get; set; }
        public InArgument<object> Count_Item { get; set; }
        public string Count_ItemProp { get; set; }

        public OutArgument<IEnumerable<object>> Counter { get; set; }
        
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Computer", Computer_DisplayArg);
            ValidateRequiredString(metadata, "PerfCntr", PerfCntr_DisplayArg);
            ValidateRequiredString(metadata, "SampleInterval", SampleInterval_DisplayArg);
            ValidateRequiredString(metadata, "MaxSample", MaxSample_DisplayArg);
            ValidateRequiredString(metadata, "Count", Count_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> inputParameters = new List<ScriptArgument>();

            m_dicRunParameters.Clear();
            inputParameters.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(string), Computer.Get(context), Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", Computer_Item.Get(context));

            string strProcessObject = Pdh.LookupCounterNameByIndex(230); // Process
            string strWorkingSetObject = Pdh.LookupCounterNameByIndex(180); // Working Set
            // Set must come before the Get below; otherwise the script would receive whatever was
            // bound to PerfCntr. Example: lookups returning "Process" and "Working Set" give the
            // path \Process(*)\Working Set, the same text as the constructor's display default.
            PerfCntr.Set(context, string.Format("\\{0}(*)\\{1}", strProcessObject, strWorkingSetObject));
            inputParameters.Add(new ScriptArgument("PerfCntr", PerfCntr_ItemProp, typeof(string), PerfCntr.Get(context), PerfCntr.Direction.ToString(), true));
            AddLinkedOjbect("PerfCntr", PerfCntr_Item.Get(context));

            inputParameters.Add(new ScriptArgument("SampleInterval", SampleInterval_ItemProp, typeof(string), SampleInterval.Get(context), SampleInterval.Direction.ToString(), true));
            AddLinkedOjbect("SampleInterval", SampleInterval_Item.Get(context));

            inputParameters.Add(new ScriptArgument("MaxSample", MaxSample_ItemProp, typeof(string), MaxSample.Get(context), MaxSample.Direction.ToString(), true));
            AddLinkedOjbect("MaxSample", MaxSample_Item.Get(context));

            // Count is the only numeric input and is passed as typeof(double); SampleInterval and
            // MaxSample go in as strings.
            inputParameters.Add(new ScriptArgument("Count", Count_ItemProp, typeof(double), Count.Get(context), Count.Direction.ToString(), true));
            AddLinkedOjbect("Count", Count_Item.Get(context));

            // Counter receives the result collection as IEnumerable<object> through the overload
            // that takes the context and the argument.
            inputParameters.Add(new ScriptArgument("Counter", typeof(IEnumerable<object>), context, Counter));

            inputParameters.Add(new ScriptArgument("Result", typeof(int), context, Result));

            ExecuteDebug(inputParameters);
        }
    }
}

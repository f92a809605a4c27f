/*
 * Workflow activity that takes a computer, a counter name, a sample interval and a sample count,
 * all as strings, and exposes an untyped Counter sequence and an integer Result as outputs.
 * CacheMetadata requires all four display strings. Execute packs each input into a string
 * ScriptArgument and registers its linked item object under the same name. It then adds the two
 * outputs and passes the list to the inherited ExecuteDebug.
 */
using System.Activities;
using System.Activities.Validation;


namespace PolicyExecutor 
{
    public sealed class GetPerformanceCounter : ScriptActivity
    {
        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }
        public InArgument<string> PerfCntr { get; set; }
        public string PerfCntr_DisplayArg { get; set; }
        public InArgument<object> PerfCntr_Item { get; set; }
        public string PerfCntr_ItemProp { get; set; }
        /// <summary>
        /// Interval and sample count are strings, not numbers, so this class does no numeric or
        /// range check on them. Whatever text is bound is passed on as it is.
        /// </summary>
        public InArgument<string> SampleInterval { get; set; }
        public string SampleInterval_DisplayArg { get; set; }
        public InArgument<object> SampleInterval_Item { get; set; }
        public string SampleInterval_ItemProp { get; set; }
        public InArgument<string> MaxSample { get; set; }
        public string MaxSample_DisplayArg { get; set; }
        public InArgument<object> MaxSample_Item { get; set; }
        public string MaxSample_ItemProp { get; set; }

        
        /// <summary>
        /// Bound in Execute by passing the context, the same way as Result. Its elements are plain
        /// objects, so consumers must cast them themselves.
        /// </summary>
        public OutArgument<System.Collections.Generic.IEnumerable<object>> Counter { get; set; }

        public GetPerformanceCounter()
            : base()
        {
            this.DisplayName = "Performance Counters";
        }

        /// <summary>
        /// Programmatically set the metadata (arguments and variables)
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);

            // Every one of the four inputs goes through ValidateRequiredString, keyed by the name
            // that Execute uses for it. None is optional here.
            ValidateRequiredString(metadata, @"Computer", this.Computer_DisplayArg);

            ValidateRequiredString(metadata, @"PerfCntr", this.PerfCntr_DisplayArg);

            ValidateRequiredString(metadata, @"SampleInterval", this.SampleInterval_DisplayArg);

            ValidateRequiredString(metadata, @"MaxSample", this.MaxSample_DisplayArg);

        }


        protected override void Execute(NativeActivityContext context)
        {
            System.Collections.Generic.List<ScriptArgument> lstArgs = new System.Collections.Generic.List<ScriptArgument>();
            // Clears the shared base run-parameter dictionary so linked objects from an earlier
            // run of this instance do not remain alongside the four added below.
            base.m_dicRunParameters.Clear();

            // Some custom activities have their own script code that does not use Directory Search - the best ScriptArgument is of type string
            lstArgs.Add(new ScriptArgument("Computer", this.Computer_ItemProp, typeof(string), this.Computer.Get(context), this.Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", this.Computer_Item.Get(context));

            lstArgs.Add(new ScriptArgument("PerfCntr", this.PerfCntr_ItemProp, typeof(string), this.PerfCntr.Get(context), this.PerfCntr.Direction.ToString(), true));
            AddLinkedOjbect("PerfCntr", this.PerfCntr_Item.Get(context));

            lstArgs.Add(new ScriptArgument("SampleInterval", this.SampleInterval_ItemProp, typeof(string), this.SampleInterval.Get(context), this.SampleInterval.Direction.ToString(), true));
            AddLinkedOjbect("SampleInterval", this.SampleInterval_Item.Get(context));

            lstArgs.Add(new ScriptArgument("MaxSample", this.MaxSample_ItemProp, typeof(string), this.MaxSample.Get(context), this.MaxSample.Direction.ToString(), true));
            AddLinkedOjbect("MaxSample", this.MaxSample_Item.Get(context));

            // Some custom activities have their own script code that needs to return a value
            lstArgs.Add(new ScriptArgument("Counter", typeof(System.Collections.Generic.IEnumerable<object>), context, this.Counter));
            // Counter is added before Result. Both outputs use the context-based ScriptArgument
            // constructor, while the inputs use the value-based one.
            lstArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
    
            ExecuteDebug(lstArgs);
        }
    }
}

/*
 * A workflow activity that gathers eight inputs for an event query, plus their linked item
 * objects, and passes them with an Events output and the inherited Result to ExecuteDebug.
 * CacheMetadata runs when the workflow is prepared and checks three inputs through
 * ValidateRequiredString against their _DisplayArg text. Execute then reads each InArgument from
 * the context, builds one ScriptArgument per input and registers the matching _Item value with
 * AddLinkedOjbect. Each ScriptArgument and its AddLinkedOjbect call use the same name literal, so
 * renaming an input means changing both strings.
 */
using System;
using System.Activities;
using System.Collections;
using System.Collections.Generic;

namespace PolicyExecutor
{
    public sealed class GetEvents : ScriptActivity
    {
        public GetEvents()
        {
            this.DisplayName = "Get Events";
            // Assigning a DateTime converts it implicitly to a literal InArgument. Both ends
            // therefore default to the moment this object was built, and StartDate equals EndDate
            // unless the designer rebinds one.
            StartDate = DateTime.Now;
            EndDate = DateTime.Now;
        }

        /// <summary>
        /// Each input comes as a group of four: the InArgument holding the value, a _DisplayArg
        /// string used in validation, an _Item argument whose value goes to AddLinkedOjbect, and an
        /// _ItemProp string passed to the ScriptArgument constructor.
        /// </summary>
        public InArgument<string> Computer { get; set; }
        public String Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public String Computer_ItemProp { get; set; }
        public InArgument<string> LogName { get; set; }
        public String LogName_DisplayArg { get; set; }
        public InArgument<object> LogName_Item { get; set; }
        public String LogName_ItemProp { get; set; }
        public InArgument<System.DateTime> StartDate { get; set; }
        public String StartDate_DisplayArg { get; set; }
        public InArgument<object> StartDate_Item { get; set; }
        public String StartDate_ItemProp { get; set; }
        public InArgument<System.DateTime> EndDate { get; set; }
        public String EndDate_DisplayArg { get; set; }
        public InArgument<object> EndDate_Item { get; set; }
        public String EndDate_ItemProp { get; set; }
        public InArgument<string> Source { get; set; }
        public String Source_DisplayArg { get; set; }
        public InArgument<object> Source_Item { get; set; }
        public String Source_ItemProp { get; set; }
        public InArgument<double> EventId { get; set; }
        public String EventId_DisplayArg { get; set; }
        public InArgument<object> EventId_Item { get; set; }
        public String EventId_ItemProp { get; set; }
        public InArgument<double> Count { get; set; }
        public String Count_DisplayArg { get; set; }
        public InArgument<object> Count_Item { get; set; }
        public String Count_ItemProp { get; set; }
        public InArgument<string> EventType { get; set; }
        public String EventType_DisplayArg { get; set; }
        public InArgument<object> EventType_Item { get; set; }
        public String EventType_ItemProp { get; set; }
        public OutArgument<System.Collections.Generic.IEnumerable<object>> Events { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Only Computer, LogName and Count are checked. The check sees their display text,
            // because argument values are not available at cache time.
            ValidateRequiredString(metadata, "Computer", this.Computer_DisplayArg);
            ValidateRequiredString(metadata, "LogName", this.LogName_DisplayArg);
			ValidateRequiredString(metadata, "Count", this.Count_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> dArgs = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
// Direction.ToString() on an InArgument yields "In", so every input entry carries that string. The
// last flag is true for each input except Source and EventId.
dArgs.Add(new ScriptArgument("Computer", this.Computer_ItemProp, typeof(String), this.Computer.Get(context), this.Computer.Direction.ToString(), true));
// Get is called on each _Item property directly, so every one of them must be non-null or this
// line throws a NullReferenceException.
AddLinkedOjbect("Computer", this.Computer_Item.Get(context));
dArgs.Add(new ScriptArgument("LogName", this.LogName_ItemProp, typeof(String), this.LogName.Get(context), this.LogName.Direction.ToString(), true));
AddLinkedOjbect("LogName", this.LogName_Item.Get(context));
dArgs.Add(new ScriptArgument("StartDate", this.StartDate_ItemProp, typeof(System.DateTime), this.StartDate.Get(context), this.StartDate.Direction.ToString(), true));
AddLinkedOjbect("StartDate", this.StartDate_Item.Get(context));
dArgs.Add(new ScriptArgument("EndDate", this.EndDate_ItemProp, typeof(System.DateTime), this.EndDate.Get(context), this.EndDate.Direction.ToString(), true));
AddLinkedOjbect("EndDate", this.EndDate_Item.Get(context));
dArgs.Add(new ScriptArgument("Source", this.Source_ItemProp, typeof(String), this.Source.Get(context), this.Source.Direction.ToString(), false));
AddLinkedOjbect("Source", this.Source_Item.Get(context));
dArgs.Add(new ScriptArgument("EventId", this.EventId_ItemProp, typeof(double), this.EventId.Get(context), this.EventId.Direction.ToString(), false));
AddLinkedOjbect("EventId", this.EventId_Item.Get(context));
dArgs.Add(new ScriptArgument("Count", this.Count_ItemProp, typeof(double), this.Count.Get(context), this.Count.Direction.ToString(), true));
AddLinkedOjbect("Count", this.Count_Item.Get(context));
dArgs.Add(new ScriptArgument("EventType", this.EventType_ItemProp, typeof(String), this.EventType.Get(context), this.EventType.Direction.ToString(), true));
AddLinkedOjbect("EventType", this.EventType_Item.Get(context));
// Events is the single output. It is passed as the OutArgument with the context, not as a value.
dArgs.Add(new ScriptArgument("Events", typeof(System.Collections.Generic.IEnumerable<object>), context, this.Events, false));
          	dArgs.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));

            ExecuteDebug(dArgs);
        }   
    }
}

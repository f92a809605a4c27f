/*
 * A workflow step that searches an event log by passing its arguments to a stored script. Each
 * input comes as a typed value argument plus three companions: a display string used during
 * validation, an object item, and an item property name. CacheMetadata checks the Computer,
 * LogName, Count and SearchFor arguments when the workflow is validated. Execute clears the shared
 * run-parameter dictionary and turns each input into a ScriptArgument, in a fixed order. It links
 * each input's item object under the same name, appends the Events and Result outputs, and hands
 * the list to ExecuteDebug.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    /// <summary>
    /// Searches an event log on a computer through the stored script and returns the matching
    /// events.
    /// </summary>
    public sealed class SearchEvents : ScriptActivity
    {
		#region Constructor
		/// <summary>
		/// Besides the name shown in the designer, the constructor sets only the two dates; every
		/// other argument starts unset until the designer or a loader assigns it.
		/// </summary>
		public SearchEvents()
        {
            this.DisplayName = "Search Events";
			// Both dates default to the moment of construction, so an unedited step searches an
			// empty time range.
			this.StartDate = DateTime.Now;
			this.EndDate = DateTime.Now;
		}
        #endregion

        #region Activity Properties
		/// <summary>
		/// Each group of four holds a value, a _DisplayArg string, an _Item object and an _ItemProp
		/// string. Execute passes _ItemProp into the ScriptArgument and registers the _Item value
		/// through AddLinkedOjbect under the same name.
		/// </summary>
		[RequiredArgumentAttribute()]
        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }
		[RequiredArgumentAttribute()]
        public InArgument<string> LogName { get; set; }
        public string LogName_DisplayArg { get; set; }
        public InArgument<object> LogName_Item { get; set; }
        public string LogName_ItemProp { get; set; }
		[RequiredArgumentAttribute()]
        public InArgument<string> SearchFor { get; set; }
        public string SearchFor_DisplayArg { get; set; }
        public InArgument<object> SearchFor_Item { get; set; }
        public string SearchFor_ItemProp { get; set; }
		[RequiredArgumentAttribute()]
		public InArgument<DateTime> StartDate { get; set; }
		public string StartDate_DisplayArg { get; set; }
		public InArgument<object> StartDate_Item { get; set; }
		public string StartDate_ItemProp { get; set; }
		[RequiredArgumentAttribute()]
		public InArgument<DateTime> EndDate { get; set; }
		public string EndDate_DisplayArg { get; set; }
		public InArgument<object> EndDate_Item { get; set; }
		public string EndDate_ItemProp { get; set; }
        /// <summary>
        /// Source and EventId carry no RequiredArgumentAttribute, so a workflow may leave them
        /// unbound.
        /// </summary>
        public InArgument<string> Source { get; set; }
        public string Source_DisplayArg { get; set; }
        public InArgument<object> Source_Item { get; set; }
        public string Source_ItemProp { get; set; }
        public InArgument<double> EventId { get; set; }
        public string EventId_DisplayArg { get; set; }
        public InArgument<object> EventId_Item { get; set; }
        public string EventId_ItemProp { get; set; }
		[RequiredArgumentAttribute()]
        public InArgument<double> Count { get; set; }
        public string Count_DisplayArg { get; set; }
        public InArgument<object> Count_Item { get; set; }
        public string Count_ItemProp { get; set; }
		[RequiredArgumentAttribute()]
        public InArgument<string> EventType { get; set; }
        public string EventType_DisplayArg { get; set; }
        public InArgument<object> EventType_Item { get; set; }
        public string EventType_ItemProp { get; set; }
        /// <summary>
        /// Events is the only output declared here; Execute sends it along with Result as output
        /// arguments.
        /// </summary>
        public OutArgument<IEnumerable<object>> Events { get; set; }

        #endregion

        #region Code Activity Methods
        // CacheMetadata is used to register design-time properties such as Arguments, Variables and ChildActivities.
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Each check receives the _DisplayArg text together with the property name.
            ValidateRequiredString(metadata, "Computer", Computer_DisplayArg);
            ValidateRequiredString(metadata, "LogName", LogName_DisplayArg);
            // Count is checked as a number; the date and event type arguments have no check here.
            ValidateRequiredNumber(metadata, "Count", Count_DisplayArg, Count);
            ValidateRequiredString(metadata, "SearchFor", SearchFor_DisplayArg);
        }

        // The NativeActivityContext captures the execution context for an instance of NativeActivity.
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> inputs = new List<ScriptArgument>();
            // The dictionary is cleared at the start of every run, so entries from an earlier
            // Execute on this instance do not mix with this one.
            this.m_dicRunParameters.Clear();

            // Each input is read from the context at run time. The order of these Add calls fixes
            // the order of the list the script receives: Computer, LogName, SearchFor, StartDate,
            // EndDate, Source, EventId, Count, then EventType.
            inputs.Add(new ScriptArgument("Computer", this.Computer_ItemProp, typeof(string), Computer.Get(context), this.Computer.Direction.ToString(), true));
            this.AddLinkedOjbect("Computer", this.Computer_Item.Get(context));
            inputs.Add(new ScriptArgument("LogName", this.LogName_ItemProp, typeof(string), LogName.Get(context), this.LogName.Direction.ToString(), true));
            this.AddLinkedOjbect("LogName", this.LogName_Item.Get(context));
            inputs.Add(new ScriptArgument("SearchFor", this.SearchFor_ItemProp, typeof(string), SearchFor.Get(context), this.SearchFor.Direction.ToString(), true));
            this.AddLinkedOjbect("SearchFor", this.SearchFor_Item.Get(context));
            // The dates keep their DateTime type here, unlike the text inputs passed as strings.
            inputs.Add(new ScriptArgument("StartDate", this.StartDate_ItemProp, typeof(DateTime), StartDate.Get(context), this.StartDate.Direction.ToString(), true));
            this.AddLinkedOjbect("StartDate", this.StartDate_Item.Get(context));
            inputs.Add(new ScriptArgument("EndDate", this.EndDate_ItemProp, typeof(DateTime), EndDate.Get(context), this.EndDate.Direction.ToString(), true));
            this.AddLinkedOjbect("EndDate", this.EndDate_Item.Get(context));
            // Source and EventId are passed as optional, the last argument being false, unlike the
            // other inputs.
            inputs.Add(new ScriptArgument("Source", this.Source_ItemProp, typeof(string), Source.Get(context), this.Source.Direction.ToString(), false));
            this.AddLinkedOjbect("Source", this.Source_Item.Get(context));
            inputs.Add(new ScriptArgument("EventId", this.EventId_ItemProp, typeof(double), EventId.Get(context), this.EventId.Direction.ToString(), false));
            this.AddLinkedOjbect("EventId", this.EventId_Item.Get(context));
            // Count is declared as a double, not an integer, both here and in its property.
            inputs.Add(new ScriptArgument("Count", this.Count_ItemProp, typeof(double), Count.Get(context), this.Count.Direction.ToString(), true));
            this.AddLinkedOjbect("Count", this.Count_Item.Get(context));
            inputs.Add(new ScriptArgument("EventType", this.EventType_ItemProp, typeof(string), EventType.Get(context), this.EventType.Direction.ToString(), true));
            this.AddLinkedOjbect("EventType", this.EventType_Item.Get(context));
            // Outputs use a different ScriptArgument constructor that takes the context and the
            // argument object itself instead of a value read from it.
            inputs.Add(new ScriptArgument("Events", typeof(IEnumerable<object>), context, Events, false));
            inputs.Add(new ScriptArgument("Result", typeof(int), context, Result, false));

            // ExecuteDebug gets the whole list, with the inputs first and the Events and Result
            // outputs last.
            ExecuteDebug(inputs);
        }
        #endregion
    }
}

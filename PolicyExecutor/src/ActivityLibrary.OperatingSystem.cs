/*
 * Defines two script activities that follow the same pattern: design-time checks in CacheMetadata,
 * then an Execute that clears m_dicRunParameters. Execute turns each input into a ScriptArgument,
 * registers its linked item under the same name, appends the integer Result and calls
 * ExecuteDebug. SetEventLogRetention takes a computer, a log name, a numeric retention in days and
 * an action string. CreateEventLog takes a computer, a log name, a source and two resource file
 * paths. In CreateEventLog the trailing flag is true for the three validated inputs and false for
 * the two resource files.
 */
using System;
using System.Collections.Generic;
using System.Activities;

namespace PolicyExecutor
{
    /// <summary>
    /// Activity - sets the retention of an event log
    /// </summary>
    public sealed class SetEventLogRetention : ScriptActivity
    {
        /// <summary>
        /// Class constructor
        /// </summary>
        public SetEventLogRetention()
        {
            this.DisplayName = "Set Event Log Retentions";
            // LogName's display value starts empty and RetainDays' starts as "0", while Computer's
            // has no default and starts null.
            LogName_DisplayArg = string.Empty;
            RetainDays_DisplayArg = "0";
        }

        /// <summary>
        /// Gets or sets the Computer Argument.
        /// </summary>
        /// <value>The Computer.</value>
        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }

        /// <summary>
        /// Gets or sets the LogName Argument.
        /// </summary>
        /// <value>The Log Name.</value>
        public InArgument<string> LogName { get; set; }
        public string LogName_DisplayArg { get; set; }
        public InArgument<object> LogName_Item { get; set; }
        public string LogName_ItemProp { get; set; }



        /// <summary>
        /// Gets or sets the RetainDays Argument.
        /// </summary>
        /// <value>Retention Days.</value>
        public InArgument<double> RetainDays { get; set; }
        public string RetainDays_DisplayArg { get; set; }
        public InArgument<object> RetainDays_Item { get; set; }
        public string RetainDays_ItemProp { get; set; }

        /// <summary>
        /// Gets or sets the MaximumEventLogAction Argument.
        /// </summary>
        /// <value>Maximum Event Log Action.</value>
        public InArgument<string> MaximumEventLogAction { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Computer", Computer_DisplayArg);
            ValidateRequiredString(metadata, "LogName", LogName_DisplayArg);
            // RetainDays is checked as a number rather than a string, and the argument itself is
            // passed along with its display text.
            ValidateRequiredNumber(metadata, "RetainDays", RetainDays_DisplayArg, RetainDays);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lArgList = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            lArgList.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(string), Computer.Get(context), Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", Computer_Item.Get(context));
            lArgList.Add(new ScriptArgument("LogName", LogName_ItemProp, typeof(string), LogName.Get(context), LogName.Direction.ToString(), true));
            AddLinkedOjbect("LogName", LogName_Item.Get(context));
            // RetainDays goes in as double, matching its InArgument<double> declaration.
            lArgList.Add(new ScriptArgument("RetainDays", RetainDays_ItemProp, typeof(double), RetainDays.Get(context), RetainDays.Direction.ToString(), true));
            AddLinkedOjbect("RetainDays", RetainDays_Item.Get(context));
            // MaximumEventLogAction has no _Item or _ItemProp companion, so it uses the
            // constructor without an item property and no linked object is registered for it. It
            // is not validated in CacheMetadata but still carries the trailing true.
            lArgList.Add(new ScriptArgument("MaximumEventLogAction", typeof(string), MaximumEventLogAction.Get(context), MaximumEventLogAction.Direction.ToString(), true ));
            lArgList.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
            ExecuteDebug(lArgList);

        }
    }

    /// <summary>
    /// Takes three validated string inputs and two unvalidated resource file paths, each with its
    /// own display, item and item-property companions.
    /// </summary>
    public sealed class CreateEventLog : ScriptActivity
    {
        public CreateEventLog()
        {
            this.DisplayName = "Create Event Log";
        }

        public InArgument<string> Computer { get; set; }
        public string Computer_DisplayArg { get; set; }
        public InArgument<object> Computer_Item { get; set; }
        public string Computer_ItemProp { get; set; }

        public InArgument<string> LogName { get; set; }
        public string LogName_DisplayArg { get; set; }
        public InArgument<object> LogName_Item { get; set; }
        public string LogName_ItemProp { get; set; }

        public InArgument<string> Source { get; set; }
        public string Source_DisplayArg { get; set; }
        public InArgument<object> Source_Item { get; set; }
        public string Source_ItemProp { get; set; }
        public InArgument<string> MsgResFile { get; set; }
        public string MsgResFile_DisplayArg { get; set; }
        public InArgument<object> MsgResFile_Item { get; set; }
        public string MsgResFile_ItemProp { get; set; }
        public InArgument<string> CatResFile { get; set; }
        public string CatResFile_DisplayArg { get; set; }
        public InArgument<object> CatResFile_Item { get; set; }
        public string CatResFile_ItemProp { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Only Computer, LogName and Source are checked; MsgResFile and CatResFile have no
            // design-time check.
            ValidateRequiredString(metadata, "Computer", Computer_DisplayArg);
            ValidateRequiredString(metadata, "LogName", LogName_DisplayArg);
            ValidateRequiredString(metadata, "Source", Source_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lArgList = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            lArgList.Add(new ScriptArgument("Computer", Computer_ItemProp, typeof(string), Computer.Get(context), Computer.Direction.ToString(), true));
            AddLinkedOjbect("Computer", Computer_Item.Get(context));
            // LogName is added with LogName_ItemProp, so a linked item is passed with its
            // property selection, like the other inputs.
            lArgList.Add(new ScriptArgument("LogName", LogName_ItemProp, typeof(string), LogName.Get(context), LogName.Direction.ToString(), true));
            AddLinkedOjbect("LogName", LogName_Item.Get(context));
            lArgList.Add(new ScriptArgument("Source", Source_ItemProp, typeof(string), Source.Get(context), Source.Direction.ToString(), true ));
            AddLinkedOjbect("Source", Source_Item.Get(context));
            // The trailing false sets the two resource file inputs apart from the three validated
            // ones, which pass true.
            lArgList.Add(new ScriptArgument("MsgResFile", MsgResFile_ItemProp, typeof(string), MsgResFile.Get(context), MsgResFile.Direction.ToString(), false ));
            AddLinkedOjbect("MsgResFile", MsgResFile_Item.Get(context));
            lArgList.Add(new ScriptArgument("CatResFile", CatResFile_ItemProp, typeof(string), CatResFile.Get(context), CatResFile.Direction.ToString(), false));
            AddLinkedOjbect("CatResFile", CatResFile_Item.Get(context));
            lArgList.Add(new ScriptArgument("Result", typeof(int), context, this.Result));
            // Like SetEventLogRetention, this runs through ExecuteDebug rather than Execute64bit.
            ExecuteDebug(lArgList);
        }
    }
}

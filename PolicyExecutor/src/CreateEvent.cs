/*
 * Defines a workflow activity whose inputs describe an event: computer, log name, source, message,
 * type, event id, category and data. It turns each input into a named script argument and hands
 * the list, plus an int Result binding, to ExecuteDebug. Every input comes as a group of four
 * properties: the bound value, the designer text (_DisplayArg), an optional bound object (_Item)
 * and a property name on that object (_ItemProp). CacheMetadata uses the _DisplayArg text to
 * require six of the eight inputs, and Execute reads all eight in declaration order.
 */
using System;
using System.Collections.Generic;
using System.Activities;
using System.Security.Principal;

namespace PolicyExecutor
{
    public sealed class CreateEvent : ScriptActivity
    {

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
        public InArgument<string> Message { get; set; }
        public string Message_DisplayArg { get; set; }
        public InArgument<object> Message_Item { get; set; }
        public string Message_ItemProp { get; set; }
        public InArgument<string> Type { get; set; }
        public string Type_DisplayArg { get; set; }
        public InArgument<object> Type_Item { get; set; }
        public string Type_ItemProp { get; set; }
        public InArgument<string> EventId { get; set; }
        public string EventId_DisplayArg { get; set; }
        public InArgument<object> EventId_Item { get; set; }
        public string EventId_ItemProp { get; set; }
        /// <summary>
        /// Category is the only input typed as int. CacheMetadata checks it with
        /// ValidateRequiredNumber, the only number check in this class.
        /// </summary>
        public InArgument<int> Category { get; set; }
        public string Category_DisplayArg { get; set; }
        public InArgument<object> Category_Item { get; set; }
        public string Category_ItemProp { get; set; }
        public InArgument<string> Data { get; set; }
        public string Data_DisplayArg { get; set; }
        public InArgument<object> Data_Item { get; set; }
        public string Data_ItemProp { get; set; }

        public CreateEvent()
        {
            this.DisplayName = "Create Event";
        }

        /// <summary>
        /// Each check reads designer text from a _DisplayArg property rather than a runtime value.
        /// Type and Data have no check, so they may stay empty at design time.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Computer", Computer_DisplayArg); //Required Argument
            ValidateRequiredString(metadata, "LogName", LogName_DisplayArg); //Required Argument
            ValidateRequiredString(metadata, "Source", Source_DisplayArg); //Required Argument
            ValidateRequiredString(metadata, "Message", Message_DisplayArg); //Required Argument
            ValidateRequiredString(metadata, "EventId", EventId_DisplayArg); //Required Argument
            ValidateRequiredNumber(metadata, "Category", Category_DisplayArg); //Required Argument
             
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> ExecuteParams = new List<ScriptArgument>();
            // Cleared before the argument list is built so each execution starts from an empty
            // m_dicRunParameters.
            m_dicRunParameters.Clear();
            //Add arguments
            //Require params
            ExecuteParams.Add(new ScriptArgument("Computer", this.Computer_ItemProp, typeof(string), Computer.Get(context), this.Computer.Direction.ToString(), true));
            // Each ScriptArgument is followed by an AddLinkedOjbect call using the same name
            // string and the object bound to that input's _Item property. Keep the two names
            // identical when editing either line.
            base.AddLinkedOjbect("Computer", this.Computer_Item.Get(context)); 
            ExecuteParams.Add(new ScriptArgument("LogName", this.LogName_ItemProp, typeof(string), LogName.Get(context), this.LogName.Direction.ToString(), true));
            base.AddLinkedOjbect("LogName", this.LogName_Item.Get(context)); 
            ExecuteParams.Add(new ScriptArgument("Source", this.Source_ItemProp, typeof(string), Source.Get(context), this.Source.Direction.ToString(), true));
            base.AddLinkedOjbect("Source", this.Source_Item.Get(context)); 
            ExecuteParams.Add(new ScriptArgument("Message", this.Message_ItemProp, typeof(string), Message.Get(context), this.Message.Direction.ToString(), true));
            base.AddLinkedOjbect("Message", this.Message_Item.Get(context)); 
            // Type, and Data further down, are read and packed exactly like the required inputs
            // even though CacheMetadata does not check them.
            ExecuteParams.Add(new ScriptArgument("Type", this.Type_ItemProp, typeof(string), Type.Get(context), this.Type.Direction.ToString(), true));
            base.AddLinkedOjbect("Type", this.Type_Item.Get(context)); 
            ExecuteParams.Add(new ScriptArgument("EventId", this.EventId_ItemProp, typeof(string), EventId.Get(context), this.EventId.Direction.ToString(), true));
            base.AddLinkedOjbect("EventId", this.EventId_Item.Get(context));
            ExecuteParams.Add(new ScriptArgument("Category", this.Category_ItemProp, typeof(string), Category.Get(context), this.Category.Direction.ToString(), true));
            base.AddLinkedOjbect("Category", this.Category_Item.Get(context)); 
            ExecuteParams.Add(new ScriptArgument("Data", this.Data_ItemProp, typeof(string), Data.Get(context), this.Data.Direction.ToString(), true));
            base.AddLinkedOjbect("Data", this.Data_Item.Get(context)); 

            // Result is added after all inputs. Like every output binding in these activities, it
            // is passed as the context plus the argument rather than as a value.
            ExecuteParams.Add(new ScriptArgument("Result", typeof(int), context, this.Result));

            base.ExecuteDebug(ExecuteParams);
        }
    }
}

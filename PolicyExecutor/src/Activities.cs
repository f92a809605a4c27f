/*
 * Defines workflow activities that either collect their arguments into a list of named script
 * arguments for ExecuteDebug, or control the flow of child activities themselves. The
 * script-backed activities follow the same steps in Execute. They clear m_dicRunParameters, add
 * one ScriptArgument per input along with its linked item object, add the Result and any other
 * outputs, and then call ExecuteDebug. IfElse reads two operands, either from a linked item's
 * property or from its plain arguments, compares them as strings, numbers or dates, and schedules
 * one of two delegate branches. ForEachLoop keeps an enumerator in a workflow variable and
 * schedules its Each child once per element, advancing the enumerator in the child's completion
 * callback.
 */
using System;
using System.Activities;
using System.Activities.Expressions;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Management.Automation;
using System.Reflection;
using Microsoft.VisualBasic.Activities;

namespace PolicyExecutor
{
    /// <summary>
    /// Script-backed activity whose inputs are a data collection plus property, body, title, header
    /// and post strings, and whose outputs are an HtmlString collection and an integer Result. Each
    /// input uses the same four members: the direct argument, a _DisplayArg string that validation
    /// checks, an _Item object handed to AddLinkedOjbect, and an _ItemProp name passed into the
    /// ScriptArgument.
    /// </summary>
    public sealed class OutputHtml : ScriptActivity
    {
        public OutputHtml()
        {
            DisplayName = "Output Html";
        }

        /// <summary>
        /// Unlike the string inputs, Data is registered in Execute with a null ScriptArgument
        /// value, and the evaluated Data collection itself goes to AddLinkedOjbect.
        /// </summary>
        public InArgument<IEnumerable<object>> Data { get; set; }
        public String Data_DisplayArg { get; set; }
        public InArgument<object> Data_Item { get; set; }
        public String Data_ItemProp { get; set; }

        public InArgument<string> Property { get; set; }
        public String Property_DisplayArg { get; set; }
        public InArgument<object> Property_Item { get; set; }
        public String Property_ItemProp { get; set; }
        
        public InArgument<string> Body { get; set; }
        public String Body_DisplayArg { get; set; }
        public InArgument<object> Body_Item { get; set; }
        public String Body_ItemProp { get; set; }

        public InArgument<string> Title { get; set; }
        public String Title_DisplayArg { get; set; }
        public InArgument<object> Title_Item { get; set; }
        public String Title_ItemProp { get; set; }

        public InArgument<string> Header { get; set; }
        public String Header_DisplayArg { get; set; }
        public InArgument<object> Header_Item { get; set; }
        public String Header_ItemProp { get; set; }

        public InArgument<string> Post { get; set; }
        public String Post_DisplayArg { get; set; }
        public InArgument<object> Post_Item { get; set; }
        public String Post_ItemProp { get; set; }


        /// <summary>
        /// This output is listed as a ScriptArgument built from the context and this OutArgument;
        /// Execute never sets it directly.
        /// </summary>
        public OutArgument<IEnumerable<object>> HtmlString { get; set; }


        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            // Only Data and Title must have a display value; Property, Body, Header and Post may
            // be left empty.
            ValidateRequiredString(metadata, "Data", Data_DisplayArg);
            ValidateRequiredString(metadata, "Title", Title_DisplayArg);
        }

        /// <summary>
        /// Builds one ScriptArgument per input in a fixed order and pairs each with its linked
        /// item. It then appends the HtmlString and Result outputs and hands the whole list to
        /// ExecuteDebug.
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lstArguments = new List<ScriptArgument>();
            // The dictionary lives on the activity object, so it is cleared first; otherwise
            // linked items left by an earlier Execute would carry over into this run.
            m_dicRunParameters.Clear();

            lstArguments.Add(new ScriptArgument("Data", Data_ItemProp, typeof(string), null, Data.Direction.ToString(), true));
            AddLinkedOjbect("Data", Data.Get(context));

            lstArguments.Add(new ScriptArgument("Property", Property_ItemProp, typeof(string), Property.Get(context), Property.Direction.ToString(), true));
            AddLinkedOjbect("Property", Property_Item.Get(context));

            lstArguments.Add(new ScriptArgument("Body", Body_ItemProp, typeof(string), Body.Get(context), Body.Direction.ToString(), true));
            AddLinkedOjbect("Body", Body_Item.Get(context));

            lstArguments.Add(new ScriptArgument("Title", Title_ItemProp, typeof(string), Title.Get(context), Title.Direction.ToString(), true));
            AddLinkedOjbect("Title", Title_Item.Get(context));

            lstArguments.Add(new ScriptArgument("Header", Header_ItemProp, typeof(string), Header.Get(context), Header.Direction.ToString(), true));
            AddLinkedOjbect("Header", Header_Item.Get(context));

            lstArguments.Add(new ScriptArgument("Post", Post_ItemProp, typeof(string), Post.Get(context), Post.Direction.ToString(), true));
            AddLinkedOjbect("Post", Post_Item.Get(context));

            // Outputs are passed as the context plus the OutArgument object rather than as an
            // evaluated value.
            lstArguments.Add(new ScriptArgument("HtmlString", typeof(IEnumerable<object>), context, HtmlString, false));            
            
            lstArguments.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));
            
            ExecuteDebug(lstArguments);
        }
    }

    /// <summary>
    /// Branching activity that compares a Variable operand with a Value operand under a named
    /// condition and runs either the Then or the Else sequence. Type ("string", "number" or "date")
    /// decides which of the three operand families is read. Each family has its own direct,
    /// display, item and item-property members.
    /// </summary>
    public sealed class IfElse : ScriptActivity
    {
        
        [RequiredArgument]
        public InArgument<string> Condition { get; set; }

        /// <summary>
        /// Hidden from the property grid; the constructor fills it with an empty sequence named
        /// Then.
        /// </summary>
        [Browsable(false)]
        public ActivityAction IfOption { get; set; }

        [Browsable(false)]
        public ActivityAction ElseOption { get; set; }

        [RequiredArgument]
        public InArgument<string> Type { get; set; }
        public InArgument<string> VariableString { get; set; }
        public String VariableString_DisplayArg { get; set; }
        public InArgument<object> VariableString_Item { get; set; }
        public String VariableString_ItemProp { get; set; }


        public InArgument<string> ValueString { get; set; }
        public String ValueString_DisplayArg { get; set; }
        public InArgument<object> ValueString_Item { get; set; }
        public String ValueString_ItemProp { get; set; }


        public InArgument<double> VariableNum { get; set; }
        public String VariableNum_DisplayArg { get; set; }
        public InArgument<object> VariableNum_Item { get; set; }
        public String VariableNum_ItemProp { get; set; }


        public InArgument<double> ValueNum { get; set; }
        public String ValueNum_DisplayArg { get; set; }
        public InArgument<object> ValueNum_Item { get; set; }
        public String ValueNum_ItemProp { get; set; }


        public InArgument<DateTime> VariableDate { get; set; }
        public String VariableDate_DisplayArg { get; set; }
        public InArgument<object> VariableDate_Item { get; set; }
        public String VariableDate_ItemProp { get; set; }


        public InArgument<DateTime> ValueDate { get; set; }
        public String ValueDate_DisplayArg { get; set; }
        public InArgument<object> ValueDate_Item { get; set; }
        public String ValueDate_ItemProp { get; set; }

        public IfElse()
        {
            DisplayName = "If/Else";
            // Both branches start as empty named sequences, so Execute has a delegate to schedule
            // for either outcome unless the properties are replaced.
            IfOption = new ActivityAction { Handler = new SequenceActivity() { DisplayName = "Then" } };
            ElseOption = new ActivityAction { Handler = new SequenceActivity() { DisplayName = "Else" } };
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // A delegate must be declared in metadata before ScheduleAction may run it in Execute.
            metadata.AddDelegate(IfOption);
            metadata.AddDelegate(ElseOption);
                
            base.CacheMetadata(metadata);

            // Reports a missing Variable only when all three typed display values are blank (null,
            // empty or whitespace), whatever Type is. For example, a blank
            // VariableString_DisplayArg with VariableNum_DisplayArg set to "5" adds no error.
            if (string.IsNullOrEmpty(VariableString_DisplayArg) || string.IsNullOrWhiteSpace(VariableString_DisplayArg))
                if (string.IsNullOrEmpty(VariableNum_DisplayArg) || string.IsNullOrWhiteSpace(VariableNum_DisplayArg))
                    if (string.IsNullOrEmpty(VariableDate_DisplayArg) || string.IsNullOrWhiteSpace(VariableDate_DisplayArg))
                        metadata.AddValidationError(new System.Activities.Validation.ValidationError("If/Else: Value for a required argument 'Variable' was not supplied."));
                   
            // The same all-three-blank rule applies to the Value operand.
            if (string.IsNullOrEmpty(ValueString_DisplayArg) || string.IsNullOrWhiteSpace(ValueString_DisplayArg))
                if (string.IsNullOrEmpty(ValueNum_DisplayArg) || string.IsNullOrWhiteSpace(ValueNum_DisplayArg))
                    if (string.IsNullOrEmpty(ValueDate_DisplayArg) || string.IsNullOrWhiteSpace(ValueDate_DisplayArg))
                        metadata.AddValidationError(new System.Activities.Validation.ValidationError("If/Else: Value for a required argument 'Value' was not supplied."));


            // Argument values can't be evaluated while metadata is cached, so the check compares
            // the string form of Type's expression. When that is number, a display value with
            // neither an argument nor an item behind it is reported as not numeric.
            if (this.Type != null)
                if ("number".Equals(this.Type.Expression.ToString()))
                {
                    if (!(string.IsNullOrEmpty(ValueNum_DisplayArg)) && !(string.IsNullOrWhiteSpace(ValueNum_DisplayArg)))                    
                        if (this.ValueNum == null && this.ValueNum_Item == null)
                            metadata.AddValidationError(new System.Activities.Validation.ValidationError("If/Else: Please enter a numeric value in the 'Value' field."));

                    if (!(string.IsNullOrEmpty(VariableNum_DisplayArg)) && !(string.IsNullOrWhiteSpace(VariableNum_DisplayArg)))
                        if (this.VariableNum == null && this.VariableNum_Item == null)
                            metadata.AddValidationError(new System.Activities.Validation.ValidationError("If/Else: Please enter a numeric value in the 'Variable' field."));
                }

            // Same check for dates; when Type is date, both the Value test and the Variable test
            // below run.
            if (this.Type != null)
                if ("date".Equals(this.Type.Expression.ToString()))
                {
                    if (!(string.IsNullOrEmpty(ValueDate_DisplayArg)) && !(string.IsNullOrWhiteSpace(ValueDate_DisplayArg)))
                        if (this.ValueDate == null && this.ValueDate_Item == null)
                                metadata.AddValidationError(new System.Activities.Validation.ValidationError("If/Else: Please enter a date/time value in the 'Value' field."));

                        if (!(string.IsNullOrEmpty(VariableDate_DisplayArg)) && !(string.IsNullOrWhiteSpace(VariableDate_DisplayArg)))
                            if (this.VariableDate == null && this.VariableDate_Item == null)
                                metadata.AddValidationError(new System.Activities.Validation.ValidationError("If/Else: Please enter a date/time value in the 'Variable' field."));
                    
                }
        }

        private bool evaluateString(string strVariable, string strValue, string strCondition)
        {
            if ("equals".Equals(strCondition))
            {
                // Equality ignores case using the current culture, so "Server01" equals "SERVER01"
                // is true, and two nulls count as equal.
                return string.Equals(strVariable, strValue, StringComparison.CurrentCultureIgnoreCase);
            }
            else if ("does not equal".Equals(strCondition))
            {
                return !string.Equals(strVariable, strValue, StringComparison.CurrentCultureIgnoreCase);
            }
            else if ("contains".Equals(strCondition))
            {
                // String.Contains is ordinal and case-sensitive, unlike the equality tests, so
                // "Server01" contains "server" is false. A null on either side makes contains
                // false and does not contain true.
                return strVariable != null && strValue != null && strVariable.Contains(strValue);
            }
            else if("does not contain".Equals(strCondition))
            {
                return !(strVariable != null && strValue != null && strVariable.Contains(strValue));
            }
           
            // Any unrecognised condition text yields false, which sends Execute to the Else
            // branch.
            return false;
        }

        /// <summary>
        /// Uses lifted nullable operators. == is true when both sides are null, != is true when
        /// exactly one side is null, and every ordering test is false if either side is null. For
        /// example, null greater than 5 and null less than or equal to 5 are both false.
        /// </summary>
        private bool evaluateNumber(double? iVariable, double? iValue, string strCondition)
        {
            if ("equals".Equals(strCondition))
            {
                return (iVariable == iValue);
            }
            else if ("does not equal".Equals(strCondition))
            {
                return (iVariable != iValue);
            }
            else if ("greater than".Equals(strCondition))
            {
                return (iVariable > iValue);
            }
            else if ("less than".Equals(strCondition))
            {
                return (iVariable < iValue);
            }
            else if ("greater than or equal to".Equals(strCondition))
            {
                return (iVariable >= iValue);
            }
            else if ("less than or equal to".Equals(strCondition))
            {
                return (iVariable <= iValue);
            }

            // An unknown condition, such as a string-only one like "contains", gives false here.
            return false;
        }

        /// <summary>
        /// Follows the same lifted nullable rules as evaluateNumber for DateTime?. DateTime
        /// comparisons look only at the tick count and ignore Kind.
        /// </summary>
        private bool evaluateDate(DateTime? dtVariable, DateTime? dtValue, string strCondition)
        {
            if ("equals".Equals(strCondition))
            {
                return (dtVariable == dtValue);
            }
            else if ("does not equal".Equals(strCondition))
            {
                return (dtVariable != dtValue);
            }
            else if ("greater than".Equals(strCondition))
            {
                return (dtVariable > dtValue);
            }
            else if ("less than".Equals(strCondition))
            {
                return (dtVariable < dtValue);
            }
            else if ("greater than or equal to".Equals(strCondition))
            {
                return (dtVariable >= dtValue);
            }
            else if ("less than or equal to".Equals(strCondition))
            {
                return (dtVariable <= dtValue);
            }

            return false;
        }

        /// <summary>
        /// Reads the property named itemProperty from the object stored under parmName. Every
        /// caller first checks that the key exists and is non-null, because the dictionary indexer
        /// throws for a missing key.
        /// </summary>
        private object getIterationValue(string parmName, string itemProperty)
        {
            object findVariable = m_dicRunParameters[parmName];
            return ReflectionUtil.GetPropertyValue(findVariable, itemProperty);            
        }
		
		private System.Nullable<double> getArgumentValue(InArgument<double> arg)
        {
            Activity<double> expressionType = arg.Expression;
            VisualBasicValue<double> vbValue = expressionType as VisualBasicValue<double>;
            if (expressionType is Literal<double>)
            {
                return ((Literal<double>)expressionType).Value;
            }
            else if (expressionType is VisualBasicValue<double>)
            {
                string strValue = "[" + vbValue.ExpressionText + "]";
                double xnumber;
                if (Double.TryParse(InteractiveProxy.ResolveParameterValue(strValue), out xnumber))
                {
                    return xnumber;
                }
            }

            return null;
        }

        private System.Nullable<DateTime> getArgumentValue(InArgument<DateTime> arg)
        {
            Activity<DateTime> expressionType = arg.Expression;
            VisualBasicValue<DateTime> vbValue = expressionType as VisualBasicValue<DateTime>;
            if (expressionType is Literal<DateTime>)
            {
                return ((Literal<DateTime>)expressionType).Value;
            }
            else if (expressionType is VisualBasicValue<DateTime>)
            {
                string strValue = "[" + vbValue.ExpressionText + "]";
                DateTime xdatetime;
                if (DateTime.TryParse(InteractiveProxy.ResolveParameterValue(strValue), out xdatetime))
                {
                    return xdatetime;
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves both operands for the chosen Type, echoes them with the condition through
        /// InteractiveProxy.DisplayMessage, and then calls the typed evaluator. A non-null IFVAR or
        /// IFVAL run parameter wins over the plain argument. In that case the operand is that
        /// object's item property, cast to string, double? or DateTime?.
        /// </summary>
        private Boolean evaluateCondition(NativeActivityContext context)
        {
            // Condition is matched exactly by the evaluators, so "Equals" with a capital letter
            // matches no branch and yields false.
            string strCondition = context.GetValue(this.Condition);
            string strType = context.GetValue(this.Type);
            // Type is also matched case-sensitively; any value other than string, number or date
            // falls through to the final return false.
            if (strType.Equals("string"))
            {
                string strVariable = string.Empty;
                if (m_dicRunParameters.ContainsKey("IFVAR") && (m_dicRunParameters["IFVAR"] != null))
                    strVariable = (String)getIterationValue("IFVAR",this.VariableString_ItemProp);
                else
                    strVariable = context.GetValue(this.VariableString);

                string strValue = string.Empty;
                if (m_dicRunParameters.ContainsKey("IFVAL") && (m_dicRunParameters["IFVAL"] != null))
                    strValue = (String)getIterationValue("IFVAL", this.ValueString_ItemProp);
                else
                    strValue = context.GetValue(this.ValueString);

                InteractiveProxy.DisplayMessage("BLACK", this.DisplayName);
                InteractiveProxy.DisplayMessage("BLACK", "   " + strVariable + " - " + strCondition.ToUpper() + " - " + strValue);

                return evaluateString(strVariable, strValue, strCondition);
            }
            else if (strType.Equals("number"))
            {
                System.Nullable<double> lVariable = null;
                if (m_dicRunParameters.ContainsKey("IFVAR") && (m_dicRunParameters["IFVAR"] != null))
                    lVariable = (Double?)getIterationValue("IFVAR",this.VariableNum_ItemProp);
                else
                    lVariable = context.GetValue(this.VariableNum);

                System.Nullable<double> lValue = null;
                if (m_dicRunParameters.ContainsKey("IFVAL") && (m_dicRunParameters["IFVAL"] != null))
                    lValue = (Double?)getIterationValue("IFVAL", this.ValueNum_ItemProp);
                else
                    lValue = context.GetValue(this.ValueNum);

                InteractiveProxy.DisplayMessage("BLACK", this.DisplayName);
                // Null operands appear as the word Null in the message, while the comparison still
                // receives the nulls themselves.
                string strVariable = (lVariable == null) ? "Null" : lVariable.ToString();
                string strValue = (lValue == null) ? "Null" : lValue.ToString();
                
                InteractiveProxy.DisplayMessage("BLACK", "   " + strVariable.ToString() + " - " + strCondition.ToUpper() + " - " + strValue.ToString());

                return evaluateNumber(lVariable, lValue, strCondition);
            }
            else if (strType.Equals("date"))
            {
                System.Nullable<DateTime> dtVariable = null;
                if (m_dicRunParameters.ContainsKey("IFVAR") && (m_dicRunParameters["IFVAR"] != null))
                    dtVariable = (System.DateTime?)getIterationValue("IFVAR", this.VariableDate_ItemProp);
                else
                    dtVariable = context.GetValue(this.VariableDate);

                System.Nullable<DateTime> dtValue = null;
                if (m_dicRunParameters.ContainsKey("IFVAL") && (m_dicRunParameters["IFVAL"] != null))
                    dtValue = (DateTime?)getIterationValue("IFVAL", this.ValueDate_ItemProp);
                else
                    dtValue = context.GetValue(this.ValueDate);

                InteractiveProxy.DisplayMessage("BLACK", this.DisplayName);
                string strVariable = (dtVariable == null) ? "Null" : dtVariable.ToString();
                string strValue = (dtValue == null) ? "Null" : dtValue.ToString();

                InteractiveProxy.DisplayMessage("BLACK", "   " + strVariable.ToString() + " - " + strCondition.ToUpper() + " - " + strValue.ToString());

                return evaluateDate(dtVariable, dtValue, strCondition);
            }

            // Reached for an unrecognised Type, which leads Execute to schedule the Else branch.
            return false;
            
        }

        protected override void Execute(NativeActivityContext context)
        {
            // With no Then delegate nothing is scheduled, neither branch runs, and the activity
            // completes as soon as Execute returns.
            if (IfOption == null)
                return;

            List<ScriptArgument> lstArguments = new List<ScriptArgument>();
            // Cleared so that evaluateCondition cannot pick up IFVAR or IFVAL entries left over
            // from an earlier execution of this activity object.
            m_dicRunParameters.Clear();

            lstArguments.Add(new ScriptArgument("CONDITION", typeof(string), Condition.Get(context), Condition.Direction.ToString(), true));

            // Picks the operand family that matches Type and registers it under IFVAR and IFVAL,
            // the same keys that evaluateCondition looks up in m_dicRunParameters.
            var type = context.GetValue(this.Type);
            if (type.Equals("string"))
            {
                lstArguments.Add(new ScriptArgument("IFVAR", VariableString_ItemProp, typeof(string), VariableString.Get(context), "In", false));
                AddLinkedOjbect("IFVAR", this.VariableString_Item.Get(context));
                lstArguments.Add(new ScriptArgument("IFVAL", ValueString_ItemProp, typeof(string), ValueString.Get(context), "In", false));
                AddLinkedOjbect("IFVAL", this.ValueString_Item.Get(context));
            }
            else if (type.Equals("number"))
            {
                lstArguments.Add(new ScriptArgument("IFVAR", VariableNum_ItemProp, typeof(double), VariableNum.Get(context), "In", false));
                AddLinkedOjbect("IFVAR", this.VariableNum_Item.Get(context));
                lstArguments.Add(new ScriptArgument("IFVAL", ValueNum_ItemProp, typeof(double), ValueNum.Get(context), "In", false));
                AddLinkedOjbect("IFVAL", this.ValueNum_Item.Get(context));
            }
            else if (type.Equals("date"))
            {
                lstArguments.Add(new ScriptArgument("IFVAR", VariableDate_ItemProp, typeof(DateTime), VariableDate.Get(context), "In", false));
                AddLinkedOjbect("IFVAR", this.VariableDate_Item.Get(context));
                lstArguments.Add(new ScriptArgument("IFVAL", ValueDate_ItemProp, typeof(DateTime), ValueDate.Get(context), "In", false));
                AddLinkedOjbect("IFVAL", this.ValueDate_Item.Get(context));
            }

            lstArguments.Add(new ScriptArgument("IFOBJ", typeof(string), string.Empty, "In", false));
            lstArguments.Add(new ScriptArgument("ELSEOBJ", typeof(string), string.Empty, "In", false));

            // The comparison result decides which delegate is scheduled; the activity stays
            // running until that branch finishes.
            if (evaluateCondition(context))
            {
                context.ScheduleAction(IfOption, null, null);
            }
            else
            {
                context.ScheduleAction(ElseOption, null, null);
            }
        }        
    }

    /// <summary>
    /// Iterates a Hashtable or an IEnumerable&lt;object&gt; by storing its enumerator in the
    /// implementation variable items, exposing each element through ItemValue and running Each once
    /// per element. Execute fetches the first element and onEachComplete fetches each later one.
    /// Only one pass is scheduled at a time, and the loop ends when MoveNext returns false.
    /// </summary>
    public sealed class ForEachLoop : ScriptActivity
    {
        public ForEachLoop()
        {
            DisplayName = "ForEach";
            VarItemValue = new Variable<object> { Name = "ForEach_ItemValue" };
            Each = new ForEachSequence() { DisplayName = "Each" };
        }

        public InArgument<IEnumerable<object>> CollectionName { get; set; }


        public ForEachSequence Each { get; set; }

        public String ObjectName { get; set; }

        public String LinkedTypeName { get; set; }

        public String ItemProperty { get; set; }

        public String CollectionDisplayName { get; set; }

        Variable<object> VarItemValue { get; set; }

        public OutArgument<object> ItemValue { get; set; }

        /// <summary>
        /// Holds the live enumerator between Execute and each completion callback. Being an
        /// implementation variable, it belongs to the running workflow instance rather than to the
        /// activity object.
        /// </summary>
        private Variable<object> items = new Variable<object>("items");

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // Only CollectionDisplayName is checked: null raises an error, but an empty string
            // passes.
            if (CollectionDisplayName == null)
            {
                metadata.AddValidationError(new System.Activities.Validation.ValidationError(DisplayName + ": Missing required collection."));
            }

            // Each must be declared as a child here before ScheduleActivity will accept it.
            metadata.AddChild(Each);
            metadata.AddImplementationVariable(VarItemValue);
            metadata.AddImplementationVariable(items);
            base.CacheMetadata(metadata);
        }

        /// <summary>
        /// Completion callback for each pass of Each. It advances the enumerator stored in items;
        /// if another element exists, it publishes that element through ItemValue and schedules
        /// Each again with this same callback. When MoveNext returns false nothing is scheduled, so
        /// the activity completes.
        /// </summary>
        void onEachComplete(NativeActivityContext context, ActivityInstance completedInstance)
        {
            bool hasNext = false;
            object hashEnumerator = items.Get(context);
            if (hashEnumerator is Hashtable)
            {
                return;
            }
            else if (hashEnumerator is IDictionaryEnumerator)
            {
                hasNext = ((IDictionaryEnumerator)hashEnumerator).MoveNext();
                if (hasNext)
                {
                    // For a Hashtable the element is a boxed DictionaryEntry, so the loop body
                    // sees key/value pairs rather than bare values.
                    context.SetValue(ItemValue, ((IDictionaryEnumerator)hashEnumerator).Current);
                    context.ScheduleActivity(Each, onEachComplete);
                }
            }
            else if (hashEnumerator is IEnumerator<object>)
            {
                hasNext = ((IEnumerator<Object>)hashEnumerator).MoveNext();
                if (hasNext)
                {
                    object current = ((IEnumerator<Object>)hashEnumerator).Current;                    
                    context.SetValue(ItemValue, current);
                    context.ScheduleActivity(Each, onEachComplete);
                }
            }
        }

        protected override void Execute(NativeActivityContext context)
        {

            object collection = context.GetValue(CollectionName);
            // A PSObject wrapper is replaced by its BaseObject so that the type tests below see
            // the wrapped collection.
            if(collection is PSObject)
                collection = (collection as PSObject).BaseObject;

            // A collection that is neither a Hashtable nor an IEnumerable<object>, or is null,
            // schedules nothing, and the loop completes at once.
            if (collection is Hashtable)
            {
                Hashtable lstItems = (Hashtable)collection;
                IDictionaryEnumerator hashEnumerator = lstItems.GetEnumerator();
                items.Set(context, hashEnumerator);

                // An empty collection makes this first MoveNext false, so Each never runs.
                bool hasNext = hashEnumerator.MoveNext();
                if (hasNext)
                {
                    context.SetValue(ItemValue, hashEnumerator.Current);
                    context.ScheduleActivity(Each, onEachComplete);
                }
            }
            else if(collection is IEnumerable<object>)
            {
                IEnumerator<Object> hashEnumerator = ((IEnumerable<Object>)collection).GetEnumerator();
                items.Set(context, hashEnumerator);

                bool hasNext = hashEnumerator.MoveNext();
                if (hasNext)
                {
                    context.SetValue(ItemValue, hashEnumerator.Current);
                    context.ScheduleActivity(Each, onEachComplete);
                }
            }
        }
    }

    /// <summary>
    /// Script-backed activity that takes one required NTP string, with the usual direct, display,
    /// item and item-property members, and returns only an integer Result.
    /// </summary>
    public sealed class SyncTimewithExternalNTP : ScriptActivity
    {
        public InArgument<string> NTP { get; set; }
        public String NTP_DisplayArg { get; set; }
        public InArgument<object> NTP_Item { get; set; }
        public String NTP_ItemProp { get; set; }

        public SyncTimewithExternalNTP()
        {
            DisplayName = "Sync Time with External NTP";
        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "NTP", NTP_DisplayArg);

        }

        /// <summary>
        /// Follows the shared pattern: clear the run parameters, add the NTP input with its linked
        /// item, add Result, then call ExecuteDebug.
        /// </summary>
        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lstArguments = new List<ScriptArgument>();
            m_dicRunParameters.Clear();

            lstArguments.Add(new ScriptArgument("NTP", NTP_ItemProp, typeof(string), NTP.Get(context), NTP.Direction.ToString(), true));
            AddLinkedOjbect("NTP", NTP_Item.Get(context));

            lstArguments.Add(new ScriptArgument("Result", typeof(int), context, Result, false));
            
            ExecuteDebug(lstArguments);
        }
    }

    /// <summary>
    /// Script-backed activity with no inputs; Execute passes only the Result output to
    /// ExecuteDebug.
    /// </summary>
    public sealed class RemoveDefaultWallpaper : ScriptActivity
    {
        public RemoveDefaultWallpaper()
        {
            DisplayName = "Remove Default Wallpaper";
        }

        /// <summary>
        /// Adds no validation of its own, since there are no inputs to check.
        /// </summary>
        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lstArguments = new List<ScriptArgument>();
            m_dicRunParameters.Clear();
            
            lstArguments.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));
            
            ExecuteDebug(lstArguments);
        }
    }

    /// <summary>
    /// Script-backed activity that passes prompt text, a title, a numeric wait and a type string,
    /// and reads back an integer Result and a ClickResult string.
    /// </summary>
    public sealed class PromptUser : ScriptActivity
    {
        public PromptUser()
        {
            DisplayName = "Prompt";
        }

        public InArgument<string> Prompt { get; set; }
        public String Prompt_DisplayArg { get; set; }
        public InArgument<object> Prompt_Item { get; set; }
        public String Prompt_ItemProp { get; set; }


        public InArgument<string> Title { get; set; }
        public String Title_DisplayArg { get; set; }
        public InArgument<object> Title_Item { get; set; }
        public String Title_ItemProp { get; set; }


        public InArgument<double> Wait { get; set; }
        public String Wait_DisplayArg { get; set; }
        public InArgument<object> Wait_Item { get; set; }
        public String Wait_ItemProp { get; set; }

        /// <summary>
        /// Type has no display, item or item-property members, so it is passed as a plain value and
        /// CacheMetadata does not check it.
        /// </summary>
        public InArgument<string> Type { get; set; }
        public OutArgument<string> ClickResult { get; set; }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            base.CacheMetadata(metadata);
            ValidateRequiredString(metadata, "Prompt", Prompt_DisplayArg);
            ValidateRequiredString(metadata, "Title", Title_DisplayArg);
            // Wait is validated through its display string, even though the argument itself is a
            // double.
            ValidateRequiredString(metadata, "Wait", Wait_DisplayArg);
        }

        protected override void Execute(NativeActivityContext context)
        {
            List<ScriptArgument> lstArguments = new List<ScriptArgument>();

            m_dicRunParameters.Clear();

            lstArguments.Add(new ScriptArgument("Prompt", Prompt_ItemProp, typeof(string), Prompt.Get(context), Prompt.Direction.ToString(), true));
            AddLinkedOjbect("Prompt", Prompt_Item.Get(context));
            
            lstArguments.Add(new ScriptArgument("Title", Title_ItemProp, typeof(string), Title.Get(context), Title.Direction.ToString(), true));
            AddLinkedOjbect("Title", Title_Item.Get(context));
            
            // Wait is passed as typeof(double), the only input here that is not a string.
            lstArguments.Add(new ScriptArgument("Wait", Wait_ItemProp, typeof(double), this.Wait.Get(context), this.Wait.Direction.ToString(), true));
            AddLinkedOjbect("Wait", Wait_Item.Get(context));

            lstArguments.Add(new ScriptArgument("Type", typeof(string), Type.Get(context), Type.Direction.ToString(), true));
            
            lstArguments.Add(new ScriptArgument("Result", typeof(int), context, this.Result, false));
            // ClickResult, like Result, is supplied as an OutArgument with the context rather than
            // as a value.
            lstArguments.Add(new ScriptArgument("ClickResult", typeof(string), context, this.ClickResult, false));

            ExecuteDebug(lstArguments);
        }
    }
}

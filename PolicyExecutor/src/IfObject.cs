/*
 * Compares a variable with a value under a named condition and schedules the IfOption action only
 * when the comparison holds; that action's handler is a sequence labeled Then. Type selects one of
 * three argument families (string, number or date), and each side can be typed directly or read
 * from a property of a linked item. CacheMetadata registers IfOption and checks the designer
 * display texts. Execute clears m_dicRunParameters, links the items for the chosen type under
 * IFVAR and IFVAL, and calls evaluateCondition, which reads both sides and hands them to
 * evaluateString, evaluateNumber or evaluateDate.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management.Automation;

namespace PolicyExecutor
{
    public sealed class IfObject: ScriptActivity
    {
        /// <summary>
        /// Hidden from the property grid; it holds the child activities that run when the condition
        /// is true.
        /// </summary>
        [Browsable(false)]
        public ActivityAction IfOption { get; set; }

        /// <summary>
        /// Each side exists in three typed forms. For a given run, Type decides which form Execute
        /// and evaluateCondition read, and the other two forms are ignored.
        /// </summary>
        public InArgument<String> VariableString { get; set; }
        public String VariableString_DisplayArg { get; set; }
        /// <summary>
        /// CacheMetadata uses the display text to tell an empty field apart from one whose text did
        /// not turn into an argument.
        /// </summary>
        public InArgument<Object> VariableString_Item { get; set; }
        public String VariableString_ItemProp { get; set; }

        public InArgument<String> ValueString { get; set; }
        public String ValueString_DisplayArg { get; set; }
        public InArgument<Object> ValueString_Item { get; set; }
        public String ValueString_ItemProp { get; set; }


        public InArgument<double> VariableNum { get; set; }
        public String VariableNum_DisplayArg { get; set; }
        public InArgument<Object> VariableNum_Item { get; set; }
        public String VariableNum_ItemProp { get; set; }

        public InArgument<double> ValueNum { get; set; }
        public String ValueNum_DisplayArg { get; set; }
        public InArgument<Object> ValueNum_Item { get; set; }
        public String ValueNum_ItemProp { get; set; }

        public InArgument<DateTime> VariableDate { get; set; }
        public String VariableDate_DisplayArg { get; set; }
        public InArgument<Object> VariableDate_Item { get; set; }
        public String VariableDate_ItemProp { get; set; }

        public InArgument<DateTime> ValueDate { get; set; }
        public String ValueDate_DisplayArg { get; set; }
        public InArgument<Object> ValueDate_Item { get; set; }
        public String ValueDate_ItemProp { get; set; }

        /// <summary>
        /// Compared word for word with the names in the evaluate methods, such as "equals" or
        /// "greater than or equal to"; any other text makes the result false.
        /// </summary>
        [RequiredArgument]
        public InArgument<String> Condition { get; set; }

        /// <summary>
        /// Should be "string", "number" or "date". Any other text adds no arguments in Execute, and
        /// evaluateCondition then returns false, so Then does not run.
        /// </summary>
        [RequiredArgument]
        public InArgument<String> Type { get; set; }

        public IfObject()
        {
            DisplayName = "If";
            // Starts with an empty sequence so there is always a Then body to hold child
            // activities; Execute still returns early if IfOption is later set to null.
            IfOption = new ActivityAction
            {
                Handler = new SequenceActivity { DisplayName = "Then" }
            };

        }

        protected override void CacheMetadata(NativeActivityMetadata metadata)
        {
            // Declares IfOption to the runtime so that Execute can run it with ScheduleAction.
            metadata.AddDelegate(IfOption);
            base.CacheMetadata(metadata);
            // Validate that at least one variable is provided
            if (String.IsNullOrEmpty(VariableString_DisplayArg) || String.IsNullOrWhiteSpace(VariableString_DisplayArg))
            {
                if (String.IsNullOrEmpty(VariableNum_DisplayArg) || String.IsNullOrWhiteSpace(VariableNum_DisplayArg))
                {
                    if (String.IsNullOrEmpty(VariableDate_DisplayArg) || String.IsNullOrWhiteSpace(VariableDate_DisplayArg))
                    {
                        // Reached only when the string, number and date display texts are all
                        // null, empty or whitespace, so one filled variable of any type is enough.
                        metadata.AddValidationError(new System.Activities.Validation.ValidationError("If: Value for a required argument 'Variable' was not supplied."));
                    }
                }
            }
            // Validate that at least one value is provided
            if (String.IsNullOrEmpty(ValueString_DisplayArg) || String.IsNullOrWhiteSpace(ValueString_DisplayArg))
            {
                if (String.IsNullOrEmpty(ValueNum_DisplayArg) || String.IsNullOrWhiteSpace(ValueNum_DisplayArg))
                {
                    if (String.IsNullOrEmpty(ValueDate_DisplayArg) || String.IsNullOrWhiteSpace(ValueDate_DisplayArg))
                    {
                        // Same rule for the Value side; the two sides are checked separately, so
                        // both errors can be reported together.
                        metadata.AddValidationError(new System.Activities.Validation.ValidationError("If: Value for a required argument 'Value' was not supplied."));
                    }
                }
            }

            // Reads the text of Type's design-time expression rather than a runtime value, because
            // validation runs before the workflow executes.
            if (Type != null && "number".Equals(Type.Expression.ToString()))
            {
                // Validate that we're really getting a number value for the Value field
                if (!String.IsNullOrEmpty(ValueNum_DisplayArg) && !String.IsNullOrWhiteSpace(ValueNum_DisplayArg))
                {
                    // The display text was entered, but neither a numeric argument nor a linked
                    // item was set, which is taken to mean the text did not become a number.
                    if (ValueNum == null && ValueNum_Item == null)
                    {
                        metadata.AddValidationError(new System.Activities.Validation.ValidationError("If: Please enter a numeric value in the 'Value' field."));
                    }
                }

                // Validate that  we're really getting a number value for the Variable field
                if (!String.IsNullOrEmpty(VariableNum_DisplayArg) && !String.IsNullOrWhiteSpace(VariableNum_DisplayArg))
                {
                    // Same check for the Variable side.
                    if (VariableNum == null && VariableNum_Item == null)
                    {
                        metadata.AddValidationError(new System.Activities.Validation.ValidationError("If: Please enter a numeric value in the 'Variable' field."));
                    }
                }
            }

            // The date checks mirror the number checks, and only one of the two blocks applies for
            // a given Type.
            if (Type != null && "date".Equals(Type.Expression.ToString()))
            {
                // Validate that we're really getting a date value for the Value field
                if (!String.IsNullOrEmpty(ValueDate_DisplayArg) && !String.IsNullOrWhiteSpace(ValueDate_DisplayArg))
                {
                    if (ValueDate == null && ValueDate_Item == null)
                    {
                        metadata.AddValidationError(new System.Activities.Validation.ValidationError("If: Please enter a date/time value in the 'Value' field."));
                    }
                }

                // Validate that  we're really getting a date value for the Variable field
                if (!String.IsNullOrEmpty(VariableDate_DisplayArg) && !String.IsNullOrWhiteSpace(VariableDate_DisplayArg))
                {
                    if (VariableDate == null && VariableDate_Item == null)
                    {
                        metadata.AddValidationError(new System.Activities.Validation.ValidationError("If: Please enter a date/time value in the 'Variable' field."));
                    }
                }
            }
        }

        // IF Activities

        private bool evaluateString(string strVariable, string strValue, string strCondition)
        {
            // Equality ignores case under the current culture, so "Sales" equals "SALES"; two
            // nulls count as equal.
            if ("equals".Equals(strCondition))
            {
                return String.Equals(strVariable, strValue, StringComparison.CurrentCultureIgnoreCase);
            }
            else if ("does not equal".Equals(strCondition))
            {
                return !String.Equals(strVariable, strValue, StringComparison.CurrentCultureIgnoreCase);
            }
            else if ("contains".Equals(strCondition))
            {
                // Contains is ordinal and case-sensitive, so "Sales" contains "sal" is false; a
                // null on either side gives false.
                return strVariable != null && strValue != null && strVariable.Contains(strValue);
            }
            else if ("does not contain".Equals(strCondition))
            {
                // Exact negation of contains, so a null on either side makes "does not contain"
                // true.
                return !(strVariable != null && strValue != null && strVariable.Contains(strValue));
            }

            // Unrecognized condition names, including number-only ones such as "greater than",
            // return false.
            return false;
        }

        private bool evaluateNumber(double? iVariable, double? iValue, string strCondition)
        {
            // Uses lifted nullable comparisons. "equals" is true when both sides are null and
            // false when only one is; with 5 and null, "does not equal" is true.
            if ("equals".Equals(strCondition))
            {
                return iVariable == iValue;
            }
            else if ("does not equal".Equals(strCondition))
            {
                return iVariable != iValue;
            }
            else if ("greater than".Equals(strCondition))
            {
                // An ordering comparison with a null on either side is false. Any comparison
                // involving NaN is also false, except "does not equal".
                return iVariable > iValue;
            }
            else if ("less than".Equals(strCondition))
            {
                return iVariable < iValue;
            }
            else if ("greater than or equal to".Equals(strCondition))
            {
                return iVariable >= iValue;
            }
            else if ("less than or equal to".Equals(strCondition))
            {
                return iVariable <= iValue;
            }

            return false;
        }

        private bool evaluateDate(DateTime? dtVariable, DateTime? dtValue, string strCondition)
        {
            // Two null dates count as equal, and a date compared with null counts as unequal, as
            // in evaluateNumber.
            if ("equals".Equals(strCondition))
            {
                return dtVariable == dtValue;
            }
            else if ("does not equal".Equals(strCondition))
            {
                return dtVariable != dtValue;
            }
            else if ("greater than".Equals(strCondition))
            {
                // When either side is missing, every ordering condition is false, so neither
                // "greater than" nor "less than or equal to" holds.
                if (dtVariable == null || dtValue == null)
                    return false;
                return dtVariable > dtValue;
            }
            else if ("less than".Equals(strCondition))
            {
                if (dtVariable == null || dtValue == null)
                    return false;
                return dtVariable < dtValue;
            }
            else if ("greater than or equal to".Equals(strCondition))
            {
                if (dtVariable == null || dtValue == null)
                    return false;
                return dtVariable >= dtValue;
            }
            else if ("less than or equal to".Equals(strCondition))
            {
                if (dtVariable == null || dtValue == null)
                    return false;
                return dtVariable <= dtValue;
            }

            return false;
        }

        private Object getIterationValue(
            String iterationName, 
            String itemProperty)
        {
            // Fetches the item stored under iterationName (IFVAR or IFVAL) and reads its
            // itemProperty through ReflectionUtil. Callers first check that the key exists and
            // holds a non-null item.
            Object item = this.m_dicRunParameters[iterationName];
            return ReflectionUtil.GetPropertyValue(item, itemProperty);
        }

        private double? getArgumentValue(InArgument<double> arg)
        {
            // A literal yields its constant, a Visual Basic expression is resolved as text, and
            // any other kind of expression yields null.
            var expression = arg.Expression;
            var visualBasicValue = expression as Microsoft.VisualBasic.Activities.VisualBasicValue<double>;

            if (expression is System.Activities.Expressions.Literal<double>)
            {
                // constant value
                return ((System.Activities.Expressions.Literal<double>)expression).Value;
            }
            else if (expression is Microsoft.VisualBasic.Activities.VisualBasicValue<double>)
            {
                // text, attempt to resolve
                string strVariableNum = "[" + visualBasicValue.ExpressionText + "]";
                // The expression text is wrapped in brackets before it is resolved, so Count
                // becomes [Count]. Under the current culture, a resolved "12.5" returns 12.5, and
                // text that does not parse, such as "abc", returns null.
                double iVariableNum;
                if (Double.TryParse(InteractiveProxy.ResolveParameterValue(strVariableNum), out iVariableNum))
                {
                    return iVariableNum;
                }
            }

            return null;
        }

        private DateTime? getArgumentValue(InArgument<DateTime> arg)
        {
            var expression = arg.Expression;
            var visualBasicValue = expression as Microsoft.VisualBasic.Activities.VisualBasicValue<DateTime>;

            if (expression is System.Activities.Expressions.Literal<DateTime>)
            {
                // constant value
                return ((System.Activities.Expressions.Literal<DateTime>)expression).Value;
            }
            else if (expression is Microsoft.VisualBasic.Activities.VisualBasicValue<DateTime>)
            {
                // text, attempt to resolve
                string strVariableDate = "[" + visualBasicValue.ExpressionText + "]";
                // Resolves the text the same way as the numeric overload, then parses it with
                // DateTime.TryParse under the current culture; text that does not parse gives
                // null.
                DateTime iVariableDate;
                if (DateTime.TryParse(InteractiveProxy.ResolveParameterValue(strVariableDate), out iVariableDate))
                {
                    return iVariableDate;
                }
            }

            return null;
        }

        /// <summary>
        /// A linked item under IFVAR or IFVAL takes precedence over the typed argument. A linked
        /// number or date property must hold a boxed Double, DateTime or null, or the cast throws.
        /// </summary>
        private bool evaluateCondition(NativeActivityContext context)
        {
            // Condition and Type are read at run time here, unlike the design-time text that
            // CacheMetadata checks.
            String strCondition = context.GetValue<String>(Condition);
            String strType = context.GetValue<String>(Type);

            if (strType.Equals("string"))
            {
                string strVariableString = string.Empty;
                // The key must exist and hold a non-null item; otherwise the typed VariableString
                // is read.
                if (m_dicRunParameters.ContainsKey("IFVAR") && m_dicRunParameters["IFVAR"] != null)
                {
                    // The reflected property must be a string or null, or this cast throws
                    // InvalidCastException.
                    strVariableString = (string)getIterationValue("IFVAR", VariableString_ItemProp);
                }
                else
                {
                    strVariableString = context.GetValue<String>(VariableString);
                }

                string strValueString = string.Empty;
                if (m_dicRunParameters.ContainsKey("IFVAL") && m_dicRunParameters["IFVAL"] != null)
                {
                    strValueString = (string)getIterationValue("IFVAL", ValueString_ItemProp);
                }
                else
                {
                    strValueString = context.GetValue<String>(ValueString);
                }

                InteractiveProxy.DisplayMessage("BLACK", this.DisplayName);
                // Writes the comparison indented by three spaces, e.g. "   Sales - EQUALS -
                // sales"; a null string prints as nothing.
                InteractiveProxy.DisplayMessage("BLACK", "".PadLeft(3) + strVariableString + " - " + strCondition.ToUpper() + " - " + strValueString);
                return evaluateString(
                    strVariableString,
                    strValueString,
                    strCondition);
            }
            else if (strType.Equals("number"))
            {
                double? iVariableNum = null;
                if (m_dicRunParameters.ContainsKey("IFVAR") && m_dicRunParameters["IFVAR"] != null)
                {
                    iVariableNum = (Double?)getIterationValue("IFVAR", VariableNum_ItemProp);
                }
                else
                {
                    // An unlinked number comes from the double argument, so it is never null on
                    // this path.
                    iVariableNum = context.GetValue<Double>(VariableNum);
                }

                double? iValueNum = null;
                if (m_dicRunParameters.ContainsKey("IFVAL") && m_dicRunParameters["IFVAL"] != null)
                {
                    iValueNum = (Double?)getIterationValue("IFVAL", ValueNum_ItemProp);
                }
                else
                {
                    iValueNum = context.GetValue<Double>(ValueNum);
                }

                InteractiveProxy.DisplayMessage("BLACK", this.DisplayName);
                // A null side prints as the word Null, so a missing number still shows in the
                // message.
                InteractiveProxy.DisplayMessage("BLACK", "".PadLeft(3) + (iVariableNum == null ? "Null" : iVariableNum.ToString()) + " - " + strCondition.ToUpper() + " - " + (iValueNum == null ? "Null" : iValueNum.ToString()));
                return evaluateNumber(
                    iVariableNum,
                    iValueNum,
                    strCondition);
            }
            else if (strType.Equals("date"))
            {
                DateTime? dtVariableDate = null;
                if (m_dicRunParameters.ContainsKey("IFVAR") && m_dicRunParameters["IFVAR"] != null)
                {
                    dtVariableDate = (DateTime?)getIterationValue("IFVAR", VariableDate_ItemProp);
                }
                else
                {
                    // As with numbers, an unlinked date is never null.
                    dtVariableDate = context.GetValue<DateTime>(VariableDate);
                }

                DateTime? dtValueDate = null;
                if (m_dicRunParameters.ContainsKey("IFVAL") && m_dicRunParameters["IFVAL"] != null)
                {
                    dtValueDate = (DateTime?)getIterationValue("IFVAL", ValueDate_ItemProp);
                }
                else
                {
                    dtValueDate = context.GetValue<DateTime>(ValueDate);
                }

                InteractiveProxy.DisplayMessage("BLACK", this.DisplayName);
                InteractiveProxy.DisplayMessage("BLACK", "".PadLeft(3) + (dtVariableDate == null ? "Null" : dtVariableDate.ToString()) + " - " + strCondition.ToUpper() + " - " + (dtValueDate == null ? "Null" : dtValueDate.ToString()));
                return evaluateDate(
                    dtVariableDate,
                    dtValueDate,
                    strCondition);
            }
            // Unknown Type text returns false, so Execute does not schedule Then.
            return false;
        }

        protected override void Execute(NativeActivityContext context)
        {
            // With no action there is nothing to run, so the condition is not evaluated at all.
            if (IfOption == null)
                return;

            // Prepare script and parameters
            List<ScriptArgument> parameters = new List<ScriptArgument>();
            // Cleared before linking so that evaluateCondition cannot mistake IFVAR or IFVAL
            // entries from an earlier run for linked items.
            m_dicRunParameters.Clear();
            parameters.Add(new ScriptArgument("CONDITION", typeof(String), Condition.Get(context), Condition.Direction.ToString(), true));

            String strType = context.GetValue<String>(Type);

            if (strType.Equals("string"))
            {
                // Each side's linked item is added under IFVAR or IFVAL, the keys that
                // evaluateCondition checks before it falls back to the typed argument.
                parameters.Add(new ScriptArgument("IFVAR", VariableString_ItemProp, typeof(String), VariableString.Get(context), "In", false));
                AddLinkedOjbect("IFVAR", VariableString_Item.Get(context));
                parameters.Add(new ScriptArgument("IFVAL", ValueString_ItemProp, typeof(String), ValueString.Get(context), "In", false));
                AddLinkedOjbect("IFVAL", ValueString_Item.Get(context));
            }
            else if (strType.Equals("number"))
            {
                parameters.Add(new ScriptArgument("IFVAR", VariableNum_ItemProp, typeof(Double), VariableNum.Get(context), "In", false));
                AddLinkedOjbect("IFVAR", VariableNum_Item.Get(context));
                parameters.Add(new ScriptArgument("IFVAL", ValueNum_ItemProp, typeof(Double), ValueNum.Get(context), "In", false));
                AddLinkedOjbect("IFVAL", ValueNum_Item.Get(context));
            }
            else if (strType.Equals("date"))
            {
                parameters.Add(new ScriptArgument("IFVAR", VariableDate_ItemProp, typeof(DateTime), VariableDate.Get(context), "In", false));
                AddLinkedOjbect("IFVAR", VariableDate_Item.Get(context));
                parameters.Add(new ScriptArgument("IFVAL", ValueDate_ItemProp, typeof(DateTime), ValueDate.Get(context), "In", false));
                AddLinkedOjbect("IFVAL", ValueDate_Item.Get(context));
            }

            // Then runs only on a true result; on a false result the step completes with no child
            // scheduled.
            if (evaluateCondition(context))
                context.ScheduleAction(IfOption);
        }

    }
}

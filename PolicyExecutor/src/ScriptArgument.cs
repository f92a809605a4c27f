/*
 * Describes one named value exchanged with a script. Input forms carry a Value and an optional
 * linked property name, while output forms bind a workflow Argument and its context. After a run,
 * SetResult converts the returned object to the bound argument's type, writes it through the
 * context and passes a value to the optional results formatter. The constructors only copy their
 * parameters, so which fields are set depends on the overload chosen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Activities;
using System.Management.Automation;


namespace PolicyExecutor
{
    /// <summary>
    /// One named value passed to or returned from a script, with optional binding to a workflow
    /// argument and a results formatter.
    /// </summary>
    public class ScriptArgument
    {
        /// <summary>
        /// Filled only by the input constructors; the output forms leave it null.
        /// </summary>
        public object Value;
        private const String MODULE = "ScriptArgument";  

        public String Name { get; set; }
        /// <summary>
        /// Defaults to true and is changed only by the overload whose last parameter is a bool.
        /// </summary>
        public bool ShowValue = true;
        public Type type { get; set; }
        public String Direction { get; set; }
        public bool IsRequired { get; set; }
        public String ForEachLinkedObject { get; set; }
        public String LinkedPropertyName { get; set; }        
        public List<ScriptArgumentMember> Members { get; set; }
        
        /// <summary>
        /// Holds the last object given to SetResult, before any unwrapping or conversion.
        /// </summary>
        public Object Result { get; set; }
        /// <summary>
        /// Null for the input forms, in which case SetResult only records Result.
        /// </summary>
        public Argument Arg { get; set; }
        public NativeActivityContext context { get; set; }
        public List<String> OutputElements { get; set; }
        /// <summary>
        /// Stays null unless a formatter overload is used; ResultsToText depends on it.
        /// </summary>
        public IResultsFormatter m_rf = null;

        public ScriptArgument() { }



        
        public ScriptArgument(String Name, String strItemProp, Type Type, Object value, String Direction, bool isInArgument)
        {
            this.Name = Name;
            type = Type;
            this.Direction = Direction;
            IsRequired = isInArgument;
            Value = value;
            LinkedPropertyName = strItemProp;
        }

        public ScriptArgument(String strName, String strLinkedPropertyName, Type tType, Object objValue, String strDirection, bool bIsRequired, IResultsFormatter rf)
        {
            Name = strName;
            type = tType;
            Direction = strDirection;
            IsRequired = bIsRequired;
            Value = objValue;
            LinkedPropertyName = strLinkedPropertyName;
            m_rf = rf;
        }

        public ScriptArgument(String Name, Type Type, Object value, String Direction, bool isInArgument)
        {
            this.Name = Name;
            type = Type;
            this.Direction = Direction;
            IsRequired = isInArgument;
            Value = value;
        }

        /// <summary>
        /// The last flag is stored in ShowValue, so callers that pass false hide this value from
        /// display.
        /// </summary>
        public ScriptArgument(String Name, Type Type, Object value, String Direction, bool isInArgument, bool isAssemblyName)
        {
            this.Name = Name;
            type = Type;
            this.Direction = Direction;
            IsRequired = isInArgument;
            Value = value;
            ShowValue = isAssemblyName;
        }

        public ScriptArgument(String strName, Type tType, Object objValue, String strDirection, bool bIsRequired, IResultsFormatter rf)
        {
            Name = strName;
            type = tType;
            Direction = strDirection;
            IsRequired = bIsRequired;
            Value = objValue;
            m_rf = rf;
        }

        public ScriptArgument(String strName, Type tType, Object objValue, String strDirection, bool bIsRequired, List<ScriptArgumentMember> lMembers)
        {
            Name = strName;
            type = tType;
            Direction = strDirection;
            IsRequired = bIsRequired;
            Value = objValue;
            Members = lMembers;
        }

        /// <summary>
        /// Output form: the value comes back later through SetResult and is written to the bound
        /// workflow argument.
        /// </summary>
        public ScriptArgument(String Name, Type Type, NativeActivityContext context, Argument arg, bool isInArgument = false)
        {
            this.Name = Name;
            type = Type;
            // Direction is read from arg, so a null arg throws here rather than later.
            Direction = arg.Direction.ToString();
            IsRequired = isInArgument;
            this.context = context;
            Arg = arg;
        }

        public ScriptArgument(String strName, Type tType, NativeActivityContext cntxt, Argument arg, bool bIsRequired, List<String> lOutElements)
        {
            Name = strName;
            type = tType;
            Direction = arg.Direction.ToString();
            IsRequired = bIsRequired;
            context = cntxt;
            Arg = arg;
            OutputElements = lOutElements;
        }

        public ScriptArgument(String strName, Type tType, NativeActivityContext cntxt, Argument arg, bool bIsRequired, IResultsFormatter rf)
        {
            Name = strName;
            type = tType;
            Direction = arg.Direction.ToString();
            IsRequired = bIsRequired;
            context = cntxt;
            Arg = arg;
            m_rf = rf; 
        }

        /// <summary>
        /// Result is always kept; the bound argument is written only when one exists, converted to
        /// its declared type.
        /// </summary>
        public void SetResult(Object Value)
        {
            // This is stored first, so Result keeps a PSObject wrapper even when the branches
            // below remove it.
            Result = Value;

            if (Arg == null)
            {
                return;
            }

            if (Arg.ArgumentType == typeof(Double))
            {
                // A PowerShell wrapper is removed first so the conversion sees the underlying
                // value.
                if (Value is PSObject)
                {
                    Value = ((PSObject)Value).BaseObject;
                }

                Arg.Set(context, Convert.ToDouble(Value));
                if (m_rf != null)
                    m_rf.SetValue(Value);
            }
            else if (Arg.ArgumentType == typeof(DateTime))
            {
                if (Value is PSObject)
                {
                    Value = ((PSObject)Value).BaseObject;
                }
                // A null result becomes DateTime.MinValue through Convert.ToDateTime.
                Arg.Set(context, Convert.ToDateTime(Value));

                if (m_rf != null)
                    m_rf.SetValue(Value);

            }
            else if (Arg.ArgumentType == typeof(String))
            {
                // No PSObject unwrapping is done on this branch; Convert.ToString turns null into
                // an empty string, and the formatter gets the unconverted value.
                Arg.Set(context, Convert.ToString(Value));
                if (m_rf != null)
                    m_rf.SetValue(Value);
            }
            else if (Arg.ArgumentType == typeof(IEnumerable<object>))
            {
                // A single object is wrapped, so a script result of 5 is stored as a one-element
                // array.
                if (!(Value is IEnumerable<object>))
                {
                    // A string or a List<int> is not an IEnumerable<object>, so it is wrapped
                    // whole; a null result becomes a one-element array holding null.
                    Arg.Set(context, new Object[] { Value });
                    if (m_rf != null) { m_rf.SetValue(new Object[] { Value}); }
                }
                else
                {
                    // An object[] or List<object> result passes through unchanged.
                    Arg.Set(context, Value);
                    if (m_rf != null) { m_rf.SetValue(Value); }
                }
            }
            else 
            {
                // Only Double, DateTime, String and object-list arguments are handled; any other
                // type, int included, throws here.
                throw new Exception("Invalid argument type");
            }
        }
        
        public T GetValue<T>()
        {
            return default(T);
        }

        public String ResultsToText()
        {
            // Throws when no formatter was given.
            return m_rf.ToText();
        }

        /// <summary>
        /// Returns null when no formatter overload was used.
        /// </summary>
        public IResultsFormatter GetFormatter()
        { 
            return m_rf;
        }


    }
}

/*
 * Holds one workflow output argument with a name, a display name and a type label, and raises
 * PropertyChanged when Name or DisplayName is set to a different value. Arg is created in one of
 * two ways. The three-argument constructor builds it from the type label, or AssignVariable
 * replaces it later with a typed argument bound to a named variable.
 */
using System;
using System.Activities;
using System.ComponentModel;
using Microsoft.VisualBasic.Activities;

namespace PolicyExecutor
{
    public class OutArg
    {
        public OutArgument Arg { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private string _Name;
        public string Name
        {
            get { return _Name; }
            set
            {
                if (value != _Name)
                {
                    _Name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        private string _DisplayName;
        public string DisplayName
        {
            get { return _DisplayName; }
            set
            {
                if (value != _DisplayName)
                {
                    _DisplayName = value;
                    NotifyPropertyChanged("DisplayName");
                }
            }
        }

        public String ArgType { get; set; }


        public OutArg()
        {
        }

        public OutArg(String ArgName, String ArgDisplayName, String Type)
        {
            Name = ArgName;
            DisplayName = ArgDisplayName;
            ArgType = Type;

            // Matching is exact and case-sensitive. "string", "number" and "date" give String,
            // Double and DateTime outputs, while any other label, such as "String", leaves Arg
            // null.
            if ("string".Equals(Type))
            {
                Arg = new OutArgument<String>();
            }
            else if ("number".Equals(Type))
            {
                Arg = new OutArgument<Double>();
            }
            else if ("date".Equals(Type))
            {
                Arg = new OutArgument<DateTime>();
            }
        }

        public void AssignVariable<T>(String strVariableName)
        {
            // Any earlier Arg is discarded. The new one writes into the variable named by the
            // Visual Basic reference expression, so "total" binds it to the variable total.
            Arg = new OutArgument<T>();
            ((OutArgument<T>)Arg).Expression = new VisualBasicReference<T>() { ExpressionText = strVariableName};
        }

        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}

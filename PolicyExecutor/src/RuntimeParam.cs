/*
 * Holds a named, typed runtime parameter whose Value mirrors whichever typed setter ran last. The
 * other typed fields keep their old values, so after StringValue is set, Value and DoubleValue can
 * disagree.
 */
using System;

namespace PolicyExecutor
{
    public class RuntimeParam
    {
        private double? _doubleValue = null;
        private DateTime? _dateValue = null;
        private string _stringValue = null;

        public object Value { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }

        public double? DoubleValue
        {
            get
            {
                return _doubleValue;
            }
            set
            {
                _doubleValue = value;
                Value = value;
            }
        }

        public DateTime? DateValue
        {
            get
            {
                return _dateValue;
            }
            set
            {
                _dateValue = value;
                Value = value;
            }
        }

        public string StringValue
        {
            get
            {
                return _stringValue;
            }
            set
            {
                _stringValue = value;
                // An empty string is stored as null, so setting "" leaves both StringValue and
                // Value null.
                if ("" == value)
                {
                    _stringValue = null;
                }

                Value = _stringValue;
            }
        }


    }
}

/*
 * Wraps a list of T_CimData tables with an optional error message. Arrays are copied on the way in
 * and out, so callers never hold the internal list.
 */
using System.Collections.Generic;
using System.Linq;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// cim element contains cim data and error message (optional)
    /// </summary>
    public class T_CimHolder 
    {
        private List<T_CimData> _cimDataArray;

        /// <summary>
        /// A null array yields an empty list, so the list field is never null after any
        /// constructor.
        /// </summary>
        public T_CimHolder(T_CimData[] CimDataArrayIn)
        {
            if (CimDataArrayIn != null)
            {
                _cimDataArray = new List<T_CimData>(CimDataArrayIn);
                return;
            }
            _cimDataArray = new List<T_CimData>();
        }

        public T_CimHolder(T_CimData[] CimDataArrayIn, string ErrorMsg)
            : this(CimDataArrayIn)
        {
            errorMessage = ErrorMsg;
        }

        public T_CimHolder()
        {
            _cimDataArray = new List<T_CimData>();
        }

        /// <summary>
        /// Linear search comparing cimTableName with ==, which is ordinal and case-sensitive; stops
        /// at the first match.
        /// </summary>
        public bool HasTable(string tableName)
        {
            for (int i = 0; i < _cimDataArray.Count; ++i)
            {
                if (_cimDataArray[i].cimTableName == tableName)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Null tables are ignored; duplicates are allowed, since nothing checks HasTable first.
        /// </summary>
        public void AddTable(T_CimData table)
        {
            if (table != null)
            {
                _cimDataArray.Add(table);
            }
        }

        public void AddTables(IEnumerable<T_CimData> tables)
        {
            if (tables != null)
            {
                _cimDataArray.AddRange(tables);
            }
        }

        /// <summary>
        /// The getter returns a new array on each call, so changing it leaves the holder unchanged.
        /// The setter replaces all tables, and null simply clears them.
        /// </summary>
        public T_CimData[] CimDataArray
        {
            get { return _cimDataArray.ToArray(); }
            set 
            {
                _cimDataArray.Clear();
                if (value != null)
                {
                    _cimDataArray.AddRange(value);
                }
            }
        }

        private string errorMessage;


        public string ErrorMessage
        {
            get { return errorMessage; }
            set { errorMessage = value; }
        }
    }
}

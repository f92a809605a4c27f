/*
 * Wraps a server T_Config entry as a mutable key/value node that can hold nested child nodes, and
 * renders it as text for logging. The T_Config constructor copies key1, key2 and the values,
 * turning each complexValues entry into a child ConfigItem by calling itself, and ToString walks
 * the same tree to print it.
 */
using System.Collections.Generic;
using System.Text;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.PatchManagement.Objects
{
    public class ConfigItem
    {
        #region Members

        private string _key1Field;
        private string _key2Field;
        private string _info1;
        private string _info2;
        private List<string> _valuesField;
        private List<ConfigItem> _complexValuesField;
        #endregion

        #region Constructors

        /// <summary>
        /// The strings start empty, but Values and ComplexValues stay null.
        /// </summary>
        public ConfigItem()
        {
            _key1Field = string.Empty;
            _key2Field = string.Empty;
            _info1 = string.Empty;
            _info2 = string.Empty;
        }

        /// <summary>
        /// A null config leaves every field null. Info1 and Info2 are never set from the config,
        /// and null or empty arrays leave the matching list null rather than empty.
        /// </summary>
        public ConfigItem(T_Config config)
        {
            if (config == null)
            {
                return;
            }

            _key1Field = config.key1;
            _key2Field = config.key2;
            if (config.values != null && config.values.Length > 0)
            {
                _valuesField = new List<string>(config.values);
            }

            if (config.complexValues != null && config.complexValues.Length > 0)
            {
                _complexValuesField = new List<ConfigItem>(config.complexValues.Length);
                foreach (var item in config.complexValues)
                {
                    _complexValuesField.Add(new ConfigItem(item));
                }
            }
        }
        #endregion

        #region Public

        /// <summary>
        /// Example: Key1 a, Key2 b, Values x and y, and one child give "Key1[a] Key2[b] Values[x |
        /// y] Info1[] Info2[]", then a newline, "(1) " and the child's own text. Values is left out
        /// when null and printed as Values[] when empty. A null Info prints as empty, and children
        /// are numbered from 1 within each parent.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            // Items keyed PatchApproval start with a line break so each stands apart in a log.
            if (_key1Field == "PatchApproval")
            {
                sb.AppendLine();
            }

            string log = "Key1[" + _key1Field + "] Key2[" + _key2Field + "]";

            if (_valuesField != null)
            {
                if (_valuesField.Count > 0)
                {
                    int index = 0;
                    log += " Values[";
                    foreach (string value in _valuesField)
                    {
                        index++;
                        log += value;
                        if (index < _valuesField.Count)
                        {
                            log += " | ";
                        }
                    }
                    log += "]";
                }
                else
                {
                    log += " Values[]";
                }
            }

            log += " Info1[" + _info1 + "] Info2[" + _info2 + "]";

            if (_complexValuesField != null)
            {
                int counter = 1;
                foreach (var item in _complexValuesField)
                {
                    log += "\n(" + counter + ") " + item;
                    counter++;
                }
            }

            sb.Append(log);
            return sb.ToString();
        }
        #endregion

        #region Properties

        public string Key1
        {
            get { return _key1Field; }
            set { _key1Field = value; }
        }

        public string Key2
        {
            get { return _key2Field; }
            set { _key2Field = value; }
        }

        public string Info1
        {
            get { return _info1; }
            set { _info1 = value; }
        }

        public string Info2
        {
            get { return _info2; }
            set { _info2 = value; }
        }

        public List<string> Values
        {
            get { return _valuesField; }
            set { _valuesField = value; }
        }

        public List<ConfigItem> ComplexValues
        {
            get { return _complexValuesField; }
            set { _complexValuesField = value; }
        }
        #endregion
    }
}

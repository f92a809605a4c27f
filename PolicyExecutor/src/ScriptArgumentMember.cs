/*
 * Describes one member of an output parameter: a label, a name and a resolved type.
 * XmlScriptRepository.OutputParameters builds these from Member elements.
 */
using System;

namespace PolicyExecutor
{
    public class ScriptArgumentMember
    {
        public string Name { get; set; }
        public Type type { get; set; }
        public string Label { get; set; }
        public ScriptArgumentMember()
        { }

        /// <summary>
        /// The argument order is label, type, name, which differs from the property order.
        /// </summary>
        public ScriptArgumentMember(string strLabel, Type tType, string strName)
        {
            this.Name = strName;
            this.type = tType;
            this.Label = strLabel;
        }

        public T GetValue<T>()
        {
            T obj = default(T);
            return obj;
        }
    }
}

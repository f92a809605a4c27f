/*
 * Holds a configuration item that carries one string value on top of the name, id and lists that
 * ConfigItem takes.
 */
using System.Collections;

namespace dradaria.agent.framework.Configuration
{
    public class SingleValueConfigItem : ConfigItem
    {
        private string value;
                
        public SingleValueConfigItem(string name, string id, IList att, IList pointers, string value)
            : base(name, id, att, pointers) 
        {			
            this.value = value;		
        }

        /// <summary>
        /// Returns the value exactly as given to the constructor, which may be null.
        /// </summary>
        public string getValue()
        {
            return value;
        }
    }
}

/*
 * Base for a configuration entry addressed by a slash-separated path, keeping both the full path
 * and its last segment.
 */
using System;

namespace dradaria.agent.framework.Configuration
{
    public abstract class ModifiableConfigItem
    {
        private String xpath;
        private String name;

        public ModifiableConfigItem(String xpath)
        {
            this.xpath = xpath;
            String[] tokens = xpath.Split('/');
            // For "Agent/Logging/Level" the name becomes "Level".
            name = tokens[tokens.Length - 1];
        }

        public String getName()
        {
            return name;
        }

        public String getPath()
        {
            return xpath;
        }
    }
}

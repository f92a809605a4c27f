/*
 * Wraps the configuration items of one server command and renders them as XML text. Items can nest
 * through their complex values, which AppendItems follows recursively to any depth.
 */
using System.Security;
using System.Text;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.PatchManagement.Objects
{
    /// <summary>
    /// One command of a patch message from the server: the configuration items it carries.
    /// </summary>
    public class GenericCommand
    {
        private readonly T_Config[] items;

        public GenericCommand(T_Config[] items)
        {
            // A null array becomes an empty one, so Items and ToString never have to deal with
            // null.
            this.items = items ?? new T_Config[0];
        }

        public T_Config[] Items
        {
            get { return items; }
        }

        /// <summary>
        /// The command as XML: a Command element with an Item element per configuration item.
        /// </summary>
        public override string ToString()
        {
            StringBuilder xml = new StringBuilder("<Command>");
            AppendItems(xml, items);
            xml.Append("</Command>");
            return xml.ToString();
        }

        /// <summary>
        /// Each item becomes an Item element holding its values first and then its complex values
        /// as nested Item elements. Null items are skipped.
        /// </summary>
        private static void AppendItems(StringBuilder xml, T_Config[] configs)
        {
            foreach (T_Config config in configs)
            {
                if (config == null)
                {
                    continue;
                }
                // SecurityElement.Escape turns characters such as & and " into entities, so key1
                // a&b is written as key1="a&amp;b". A null attribute comes out empty.
                xml.AppendFormat("<Item key1=\"{0}\" key2=\"{1}\" itemtype=\"{2}\">",
                    SecurityElement.Escape(config.key1), SecurityElement.Escape(config.key2), SecurityElement.Escape(config.itemtype));
                if (config.values != null)
                {
                    foreach (string value in config.values)
                    {
                        xml.Append("<Value>").Append(SecurityElement.Escape(value)).Append("</Value>");
                    }
                }
                if (config.complexValues != null)
                {
                    AppendItems(xml, config.complexValues);
                }
                xml.Append("</Item>");
            }
        }
    }
}

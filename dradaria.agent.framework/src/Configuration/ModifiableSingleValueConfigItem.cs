/*
 * Pairs an XPath, which is passed to the base class, with one ModifiedValue that getValue returns;
 * a null value leaves the field null.
 */
namespace dradaria.agent.framework.Configuration
{
    public class ModifiableSingleValueConfigItem : ModifiableConfigItem
    {
        ModifiedValue value;

        // Constructors
        public ModifiableSingleValueConfigItem(string xpath, ModifiedValue value)
            : base(xpath)
        {
            if (value != null)
            {
                this.value = value;
            }
        }

        public ModifiedValue getValue()
        {
            return value;
        }
    }
}

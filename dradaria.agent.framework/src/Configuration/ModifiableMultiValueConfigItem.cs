namespace dradaria.agent.framework.Configuration
{
    /// <summary>
    /// Class containing the and representing a config item that can take multiple values (i.e. Strings) in its xml
    /// paths. It also handles the transaction functionality in being able to keep track of the actual xml path and
    /// the temp xml path.
    /// </summary>
    public class ModifiableMultiValueConfigItem : ModifiableConfigItem
    {
        /// <summary>
        /// The values for the multivalue item
        /// </summary>
        private readonly string[] values;

        public ModifiableMultiValueConfigItem(string xpath, string[] values)
            : base(xpath)
        {
            // Handle the null case here, so the getter works on a non-null array
            if (values == null)
            {
                // A null argument becomes an empty array, so getValues never returns null.
                values = new string[0];
            }
            this.values = values;
        }

        public string[] getValues()
        {
            // Returns the stored array itself; readonly stops the field from being reassigned, but
            // callers can still change its elements.
            return values;
        }
    }
}

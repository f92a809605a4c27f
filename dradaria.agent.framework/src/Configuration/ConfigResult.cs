/*
 * An outcome flag (SUCCESS, FAIL or UNKNOWN) plus a dictionary of extra data that a configuration
 * operation hands back to its caller.
 */
using System.Collections;

namespace dradaria.agent.framework.Configuration
{
    public class ConfigResult
    {
        public enum Type
        {
            SUCCESS = 0,
            FAIL = 1,
            UNKNOWN = 2
        }

        private IDictionary data;
        /// <summary>
        /// Both constructors overwrite this, so UNKNOWN only remains if a caller passes it
        /// explicitly.
        /// </summary>
        private Type result = Type.UNKNOWN;

        public ConfigResult(ConfigResult.Type type)
        {
            result = type;
            data = new Hashtable(); //empty hash
        }

        public ConfigResult(ConfigResult.Type type, IDictionary identificationData)
        {
            result = type;
            // The dictionary is kept by reference, and a null argument is stored as null.
            data = identificationData;
        }

        /// <summary>
        /// Only SUCCESS counts as success, so FAIL and UNKNOWN both return false.
        /// </summary>
        public bool isSuccess()
        {
            if (result == Type.SUCCESS)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public IDictionary getData()
        {
            return data;
        }
    }
}

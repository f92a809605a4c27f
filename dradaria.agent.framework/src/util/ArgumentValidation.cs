using System;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Checks of method arguments.
    /// </summary>
    public static class ArgumentValidation
    {
        /// <exception cref="ArgumentNullException">value is null</exception>
        public static void CheckForNullReference(object value, string argumentName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }
    }
}

using System;

namespace PolicyExecutor
{
    /// <summary>
    /// Designer attribute: the comma separated choices the designer offers for an argument.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OptionsAttribute : Attribute
    {
        public OptionsAttribute(string options)
        {
            Options = options;
        }

        public string Options { get; private set; }
    }
}

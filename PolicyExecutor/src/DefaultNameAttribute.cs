using System;

namespace PolicyExecutor
{
    /// <summary>
    /// Designer attribute: the label the policy designer shows for an activity argument.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DefaultNameAttribute : Attribute
    {
        public DefaultNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}

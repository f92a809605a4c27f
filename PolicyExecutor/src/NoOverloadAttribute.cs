using System;

namespace PolicyExecutor
{
    /// <summary>
    /// Designer attribute: the argument cannot be bound to a variable in the designer, only typed in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NoOverloadAttribute : Attribute
    {
    }
}

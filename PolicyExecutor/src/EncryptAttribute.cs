using System;

namespace PolicyExecutor
{
    /// <summary>
    /// Designer attribute: the designer stores the argument value encrypted (see EncryptUtil).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EncryptAttribute : Attribute
    {
    }
}

using System;

namespace PolicyExecutor
{
    /// <summary>
    /// Designer attribute: the argument takes a property of a linked object (its _Item and _ItemProp members).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IsPropertyReferAttribute : Attribute
    {
    }
}

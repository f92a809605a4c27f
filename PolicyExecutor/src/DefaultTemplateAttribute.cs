using System;

namespace PolicyExecutor
{
    /// <summary>
    /// Designer attribute: the name of the designer template an activity is drawn with.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultTemplateAttribute : Attribute
    {
        public DefaultTemplateAttribute(string template)
        {
            Template = template;
        }

        public string Template { get; private set; }
    }
}

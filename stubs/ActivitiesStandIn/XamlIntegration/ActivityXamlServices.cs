// Stand-in for the WF4 runtime (System.Activities.XamlIntegration.ActivityXamlServices): loads an
// activity tree from its XAML.
using System.Xml;

namespace System.Activities.XamlIntegration
{
    public static class ActivityXamlServices
    {
        /// <summary>
        /// Reads the element the reader is on (or the first element after it). A document with
        /// x:Class loads as a DynamicActivity whose x:Members are its arguments; any other root
        /// element loads as the activity it names.
        /// </summary>
        public static Activity Load(XmlReader xmlReader)
        {
            if (xmlReader == null)
            {
                throw new ArgumentNullException("xmlReader");
            }
            return new ActivityXamlReader().Load(xmlReader);
        }
    }
}

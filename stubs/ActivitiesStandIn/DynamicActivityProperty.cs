// Stand-in for the WF4 runtime (System.Activities.DynamicActivityProperty): one member a XAML workflow
// declares with x:Property.
namespace System.Activities
{
    public class DynamicActivityProperty
    {
        public string Name { get; set; }

        public Type Type { get; set; }

        public object Value { get; set; }
    }
}

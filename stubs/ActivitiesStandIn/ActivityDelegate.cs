// Stand-in for the WF4 runtime (System.Activities.ActivityDelegate): a handler activity with the
// delegate arguments it is scheduled with.
using System.Windows.Markup;

namespace System.Activities
{
    [ContentProperty("Handler")]
    public abstract class ActivityDelegate
    {
        public string DisplayName { get; set; }

        public Activity Handler { get; set; }

        /// <summary>
        /// The delegate arguments in the order of the values passed when scheduling.
        /// </summary>
        internal abstract DelegateArgument[] GetDelegateArguments();
    }
}

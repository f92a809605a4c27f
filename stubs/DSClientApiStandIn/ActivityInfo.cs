// Stand-in for the DS-Client backup API: one activity of a backup set.
namespace AsigraDSClientApi
{
    public class ActivityInfo
    {
        /// <summary>
        /// Start of the activity in seconds since 1970-01-01 UTC.
        /// </summary>
        public int start_time;
    }
}

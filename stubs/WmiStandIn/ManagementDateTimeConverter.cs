// Stand-in for WMI (System.Management.ManagementDateTimeConverter): turns WMI's DMTF date text into a local time.
using System.Globalization;

namespace System.Management
{
    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// Reads "yyyyMMddHHmmss.ffffff" followed by the UTC offset in minutes, e.g. "20240131142501.000000+060".
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            DateTime time = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offset = int.Parse(dmtfDate.Substring(21), CultureInfo.InvariantCulture);
            return new DateTimeOffset(time, TimeSpan.FromMinutes(offset)).LocalDateTime;
        }
    }
}

// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System;
using System.Globalization;
using System.Xml.Linq;

namespace WUApiLib
{
    /// <summary>
    /// A History element: UpdateID, RevisionNumber, Title, Date, ResultCode (Succeeded, Failed,
    /// ...) and HResult attributes.
    /// </summary>
    internal class CatalogHistoryEntry : IUpdateHistoryEntry
    {
        private readonly XElement _element;

        public CatalogHistoryEntry(XElement element)
        {
            _element = element;
        }

        public DateTime Date
        {
            get { return DateTime.Parse((string)_element.Attribute("Date"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal); }
        }

        public OperationResultCode ResultCode
        {
            get { return (OperationResultCode)Enum.Parse(typeof(OperationResultCode), "orc" + (string)_element.Attribute("ResultCode"), true); }
        }

        public int HResult
        {
            get { return (int?)_element.Attribute("HResult") ?? 0; }
        }

        public string Title
        {
            get { return (string)_element.Attribute("Title"); }
        }

        public IUpdateIdentity UpdateIdentity
        {
            get { return new CatalogIdentity((string)_element.Attribute("UpdateID"), (int?)_element.Attribute("RevisionNumber") ?? 1); }
        }
    }
}

// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System;

namespace WUApiLib
{
    public interface IUpdateHistoryEntry
    {
        DateTime Date { get; }

        OperationResultCode ResultCode { get; }

        int HResult { get; }

        string Title { get; }

        IUpdateIdentity UpdateIdentity { get; }
    }
}

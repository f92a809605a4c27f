using System;
using WUApiLib;

namespace dradaria.agent.framework.WindowsUpdate
{
    /// <summary>
    /// One install attempt of an update from the update history.
    /// </summary>
    public class UpdateHistoryRecord
    {
        public DateTime Date;
        public OperationResultCode ResultCode;
    }
}

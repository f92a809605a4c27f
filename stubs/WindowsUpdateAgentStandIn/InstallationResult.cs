// Stands in for the Windows Update Agent API (WUApiLib COM); backed by the update catalog file.
using System.Collections.Generic;
using System.Linq;

namespace WUApiLib
{
    /// <summary>
    /// The result of one Install call: one entry per update, in the order of the collection.
    /// </summary>
    internal class InstallationResult : IInstallationResult
    {
        private readonly List<IUpdateInstallationResult> _results;

        public InstallationResult(List<IUpdateInstallationResult> results)
        {
            _results = results;
        }

        public int HResult
        {
            get
            {
                IUpdateInstallationResult failed = _results.FirstOrDefault(r => r.HResult != 0);
                return ResultCode == OperationResultCode.orcFailed && failed != null ? failed.HResult : 0;
            }
        }

        public bool RebootRequired
        {
            get { return _results.Any(r => r.RebootRequired); }
        }

        public OperationResultCode ResultCode
        {
            get
            {
                int succeeded = _results.Count(r => r.ResultCode == OperationResultCode.orcSucceeded);
                if (succeeded == _results.Count)
                {
                    return OperationResultCode.orcSucceeded;
                }
                return succeeded > 0 ? OperationResultCode.orcSucceededWithErrors : OperationResultCode.orcFailed;
            }
        }

        public IUpdateInstallationResult GetUpdateResult(int updateIndex)
        {
            return _results[updateIndex];
        }
    }
}

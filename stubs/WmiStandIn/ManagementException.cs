// Stand-in for WMI (System.Management.ManagementException): a failed WMI call and its error code.
namespace System.Management
{
    [Serializable]
    public class ManagementException : SystemException
    {
        private readonly ManagementStatus _errorCode;

        public ManagementException(ManagementStatus errorCode, string message)
            : base(message)
        {
            _errorCode = errorCode;
            HResult = (int)errorCode;
        }

        public ManagementStatus ErrorCode
        {
            get { return _errorCode; }
        }
    }
}

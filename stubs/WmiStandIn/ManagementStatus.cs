// Stand-in for WMI (System.Management.ManagementStatus): the WBEM error codes a failed call reports.
namespace System.Management
{
    public enum ManagementStatus
    {
        NoError = 0,
        Failed = -2147217407,
        NotFound = -2147217406,
        AccessDenied = -2147217405,
        InvalidParameter = -2147217400,
        InvalidClass = -2147217392,
        NotSupported = -2147217396,
        InvalidNamespace = -2147217394,
        InvalidQuery = -2147217385,
        LocalCredentials = -2147217308
    }
}

// Stand-in for the Event Log reader (System.Diagnostics.Eventing.Reader.SessionAuthentication), absent in Mono.
namespace System.Diagnostics.Eventing.Reader
{
    public enum SessionAuthentication
    {
        Default = 0,
        Negotiate = 1,
        Kerberos = 2,
        Ntlm = 3
    }
}

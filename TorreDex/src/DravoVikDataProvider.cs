using System.Runtime.InteropServices;

namespace TorreDex
{
    /// <summary>
    /// P/Invoke declarations for DravoVikDataProvider.dll. The class keeps no state, so each call
    /// goes straight to the native library and returns its int result.
    /// </summary>
    public class DravoVikDataProvider
    {
        [DllImport("DravoVikDataProvider.dll")]
        public static extern int Initialize(string strInstallID, string strConfigData, int lRetryCount);

        [DllImport(@"DravoVikDataProvider.dll")]
        public static extern int Enumerate(string strModuleID, string strUserID, string strFolderID, string strObjectType, ref object pvarOutput);

        [DllImport(@"DravoVikDataProvider.dll")]
        public static extern int Modify(string strModuleID, string strUserID, string strObjectID, string strObjectData, bool bOverwrite, ref object pvarOutput);

        [DllImport(@"DravoVikDataProvider.dll")]
        public static extern int Get(string strModuleID, string strUserID, string strObjectID, ref object pvarOutput);
    }

}

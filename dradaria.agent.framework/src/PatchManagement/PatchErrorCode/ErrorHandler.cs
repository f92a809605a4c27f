using System.Runtime.InteropServices;

namespace PatchErrorCode
{
    /// <summary>
    /// Turns a COM error from the update service into readable text.
    /// </summary>
    public static class ErrorHandler
    {
        private static readonly WuaErrorCodes Codes = new WuaErrorCodes();

        /// <summary>
        /// "NAME (0xCODE): description".
        /// </summary>
        public static string ErrorLookup(COMException exception)
        {
            string message;
            string detail;
            Codes.TranslateError(exception.ErrorCode, out message, out detail);
            return string.Format("{0} (0x{1:X8}): {2}", message, exception.ErrorCode, detail);
        }
    }
}

// Stands in for the management engine's third-party data storage: the status codes it answers with.
namespace AmtStandIn
{
    /// <summary>
    /// Status codes the storage answers with.
    /// </summary>
    public static class StorageStatus
    {
        public const uint Ok = 0;
        public const uint NotConnected = 1;
        public const uint AuthenticationFailed = 2;
        public const uint InvalidHandle = 3;
        public const uint NotPermitted = 4;
        public const uint BlockLocked = 5;
        public const uint NoSpace = 6;
        public const uint DuplicateName = 7;
        public const uint DataTooLarge = 8;
        public const uint InvalidParameter = 9;
    }
}

/*
 * Holds four pairs of string constants, each an engine event key with the reason text of the same
 * prefix; adding an event means adding both its _KEY and its _VALUE constant.
 */
namespace dradaria.agent.AVDefender.AVDefenderEventServer
{
    /// <summary>
    /// Engine events the bridge forces (key) and the reason sent with each (value).
    /// </summary>
    public class AVDefenderEventKeys
    {
        public const string EPAG_BEFORE_CONNECTION_KEY = "BeforeConnection";
        public const string EPAG_BEFORE_CONNECTION_VALUE = "Agent bridge connecting";

        public const string EPAG_PRODUCTSTATUS_KEY = "ProductStatus";
        public const string EPAG_PRODUCTSTATUS_VALUE = "Product status requested by agent";

        public const string EPAG_QUARFULLLIST_KEY = "QuarantineFullList";
        public const string EPAG_QUARFULLLIST_VALUE = "Quarantine list requested by agent";

        public const string EPAG_RELOAD_POLICIES_KEY = "ReloadPolicies";
        public const string EPAG_RELOAD_POLICIES_VALUE = "Policy added by agent";
    }
}

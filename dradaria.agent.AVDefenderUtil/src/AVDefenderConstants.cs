namespace dradaria.agent.AVDefenderUtil
{
    public class AVDefenderConstants
    {
        /// <summary>
        /// Key every request to the bridge carries; the bridge compares it with the same text.
        /// </summary>
        public const string COMMUNICATION_KEY = "COMMUNICATION_KEY_PLACEHOLDER";
    }
}

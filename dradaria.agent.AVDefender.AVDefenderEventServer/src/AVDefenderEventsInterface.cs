/// <summary>
/// the AVDefenderEventsPoster class is an AVDefender Server Side class 
/// 
/// The AVDefenderEventsPoster is a  remote object which the Agent will call. It is 
/// created when the server is initialized. The server then publishes the object as a remote object.
/// 
/// AVDefenderEventsPoster contains a Request For the AVDefender manager
/// This request method is  exposed to the Agent remote object 
///
/// The method checks the contents of the AVDefenderRequestWorkItem
/// and performs the desired work. The result is packaged into a ServerWorkResult 
/// and is sent back to the Agent as a return from this method.
/// </summary>

namespace dradaria.agent.AVDefender.AVDefenderEventServer
{
    using dradaria.agent.AVDefenderUtil.ServerWorkResults;
    using dradaria.agent.AVDefenderUtil;

    /// <summary>
    /// Contract the agent calls remotely. Every method takes the request work item, which carries
    /// the shared key, the log level and the request type. Every method except ExitServer returns a
    /// ServerWorkResult whose ServerWorkRequestSucceeded flag reports the outcome.
    /// </summary>
    public interface AVDefenderEventsInterface
    {
        ServerWorkResult GetProductStatusViaCOMServer(AVDefenderRequestWorkItem avDefenderRequestWorkItem);

        ServerWorkResult GetScanSessionViaCOMServer(AVDefenderRequestWorkItem avDefenderRequestWorkItem);

        ServerWorkResult GetQuarantineItemsViaCOMServer(AVDefenderRequestWorkItem avDefenderRequestWorkItem);

        ServerWorkResult GetMalwareItemsViaCOMServer(AVDefenderRequestWorkItem avDefenderRequestWorkItem);

        ServerWorkResult DeleteSubmittedAVDefenderEventsViaCOMServer(AVDefenderRequestWorkItem avDefenderRequestWorkItem);

        ServerWorkResult GetLastUpdateStatusViaCOMServer(AVDefenderRequestWorkItem avDefenderRequestWorkItem);

        ServerWorkResult AddPolicyViaCOMServer(AVDefenderRequestWorkItem avDefenderRequestWorkItem);

        ServerWorkResult ExecuteScanViaCOMServer(AVDefenderRequestWorkItem avDefenderRequestWorkItem);

        /// <summary>
        /// Has no return value, so the caller cannot tell whether the shutdown was accepted or the
        /// key was rejected.
        /// </summary>
        void ExitServer(AVDefenderRequestWorkItem avDefenderRequestWorkItem);
    }
}

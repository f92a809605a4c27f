/*
 * Carries one download request's probe endpoint, which GetResource fills and retries reuse, plus
 * work type and tag fields.
 */
namespace dradaria.agent.framework.Communication {
    using dradaria.agent.framework.Communication.APC;

    public class WorkPayload
    {
        public WorkType Work;
        public object Tag;
        public ProbeRepositoryEndpoint Endpoint;
    }
}

/*
 * Offers one helper that logs a type with its previous and new values at info level; it does
 * nothing when the logger is null or info logging is disabled.
 */
using dradaria.agent.framework;

namespace dradaria.agent.IntegratedBackupMaintenance.Profiles
{
    public class KeyBase
    {

        public void LogMatchFailedError(string type, string valueOne, string valueTwo, AgentLog logger)
        {
            if (logger != null && logger.IsInfoEnabled)
            {
                logger.InfoFormat(" *** NOTE: Different value in profile. For type: {0} Previous value: {1} New value: {2} ", type, valueOne, valueTwo);
            }
        }
    }
}

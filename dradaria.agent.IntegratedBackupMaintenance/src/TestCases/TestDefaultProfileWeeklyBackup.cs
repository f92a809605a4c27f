/*
 * Declares an empty test class with no members.
 */
using dradaria.agent.IntegratedBackupMaintenance.Profiles;

namespace dradaria.agent.IntegratedBackupMaintenance.TestCases
{
    public class TestDefaultProfileWeeklyBackup
    {
    }
}

/*
 * Console entry point that builds one Profile from TestProfile and passes that same Profile to two
 * separate IntegratedBackupD2DClient instances. Each client runs CreateD2DProfile and then
 * getI_IntegratedBackupD2DConfig. The test prints PASS only when both clients report a valid
 * configuration, and FAILED otherwise. Console.ReadLine then keeps the window open until Enter is
 * pressed.
 */
using System;
using dradaria.agent.framework;
using log4net;
using dradaria.agent.IntegratedBackupMaintenance.Profiles;
using ncCoreBackupClientLib;

namespace dradaria.agent.IntegratedBackupMaintenance.TestCases
{
    public class TestIntegratedBackupD2DClient
    {
        AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(IntegratedBackupConfigReader)), null, null);

        public static void Main(string[] args)
        {
            TestIntegratedBackupD2DClient myTest = new TestIntegratedBackupD2DClient();
            myTest.TestCreateAndCompareD2DConfig();
            Console.ReadLine();
        }
        
        private void TestCreateAndCompareD2DConfig()
        {
            TestProfile myTestProfile = new TestProfile();
            Profile p = myTestProfile.ConstructProfileObj();
            IntegratedBackupD2DClient d2dConfigOne = new IntegratedBackupD2DClient();
            d2dConfigOne.CreateD2DProfile(p);
            d2dConfigOne.getI_IntegratedBackupD2DConfig();
            IntegratedBackupD2DClient d2dConfigTwo = new IntegratedBackupD2DClient();
            d2dConfigTwo.CreateD2DProfile(p);
            d2dConfigTwo.getI_IntegratedBackupD2DConfig();
            if (d2dConfigOne.isValidIntegratedBackupD2DConfig() && d2dConfigTwo.isValidIntegratedBackupD2DConfig())
                Console.WriteLine("Test Create D2D Profile: \t\t PASS");
            else
                Console.WriteLine("Test Create D2D Profile: \t\t FAILED");
        }

    }
}

/*
 * Console harness that starts a worker thread to request an immediate restart through the
 * RebootManager singleton while the main thread spins forever.
 */
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using Newtonsoft.Json;
using System.Threading;
namespace dradaria.agent.Reboot
{
    public class RebootTester
    {
        public static void Main(string[] args)
        {
            // Parses the appliance's configured reboot schedules as JSON before the worker thread
            // starts.
            JsonConvert.DeserializeObject<AgentRebootSchedules>(ApplianceConfig.Instance.RebootSchedules);
            ThreadStart starter = Execute1;        
            Thread thread = new Thread(starter);
            thread.Start();
            
            while (true)
            {

            }
        }

        /// <summary>
        /// Runs on the worker thread and passes one IMMEDIATE RESTART request to SetReboot.
        /// </summary>
        private static void Execute1() {
            RebootManager.Instance.SetReboot(new RebootData(
                RebootDataType.IMMEDIATE,
                RebootDataAction.RESTART
            ));
        }
    }
}

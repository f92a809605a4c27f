/*
 * Console entry point that exercises Rebooter.ShutdownLocal on the local machine after a pause.
 */
using System;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.util.Test
{
    class TestRebooter
    {
        /// <summary>
        /// Reboots the local machine after a 3-second delay.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("Going to try to reboot in 3 seconds.");
            // The pause leaves time to stop the program before the reboot is requested.
            System.Threading.Thread.Sleep(3000);

            Rebooter rebooter = new Rebooter();
            rebooter.ShutdownLocal(true, true, 0, "Testing Rebooter.ShutdownLocal for reboot");
        }
    }
}

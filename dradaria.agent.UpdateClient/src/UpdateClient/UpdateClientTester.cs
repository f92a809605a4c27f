/*
 * Runs the update controller from a console rather than as a service. It starts an
 * UpdateController, then sleeps in ten-second steps until the Ctrl-C handler sets the shared flag,
 * and then calls stop on the controller.
 */
using System;
using System.Threading;

namespace dradaria.agent.UpdateClient
{
    public class UpdateClientTester
    {
        private static void Main()
        {
            UpdateController c = new UpdateController();
            bool stopAgentMaintFlag = false;

            Console.CancelKeyPress += (sender, e) =>
            {
                Console.WriteLine(" Ctr-C signal received. Stop agent maint and exit.");
                if (!stopAgentMaintFlag)
                {
                    stopAgentMaintFlag = true;
                }
            };

            c.start();
            Console.WriteLine(" Controller started. *************");


            while (!stopAgentMaintFlag)
            {
                Thread.Sleep(10000);
            }

            //Finalize and release resource
            c.stop();

        }
    }
}

/*
 * Console harness that starts the AV Defender tasks manager on one thread and runs a text menu
 * loop on a second thread.
 */
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using log4net;
using System;
using System.Threading;
namespace dradaria.agent.AVDefenderMaintenance {
	public class BitDefenderTestProgram {
		public void printUsage() {
			Console.WriteLine("Enter number to start Task:");
			Console.WriteLine("  ------------------------");
			Console.WriteLine("  Test Add Policy:       1" );
		}
		/// <summary>
		/// Prints the menu, reads one line and prints the menu again, forever. Any exception is
		/// printed, and the loop waits for Enter before restarting.
		/// </summary>
		public void Loop() {
			BitDefenderTestProgram testProgram = new BitDefenderTestProgram();
			while (true) {
				try {
					while (true) {
						testProgram.printUsage();
						String input = Console.ReadLine();
						testProgram.printUsage();
					}
				} catch (Exception exc) {
					Console.WriteLine(exc.Message);
					Console.ReadLine();
				}
			}
		}

		public static void Main(String[] args) {
			new Thread((ThreadStart)delegate{
				// The logger is assigned to CriticalThreads before its Start is called, so it is
				// in place when the tasks manager starts.
				AgentLog agentLog = new AgentLog(LogManager.GetLogger(typeof(AVDefenderTasksManager)), null, null);
				CriticalThreads.Instance.Logger = agentLog; 
				CriticalThreads.Instance.Start();
				AVDefenderTasksManager.Instance.Start(true);
			})
			{
				Name = "BitDefenderTasksManagerThread"
			}.Start();

			new Thread((ThreadStart)delegate {
				BitDefenderTestProgram testProgram = new BitDefenderTestProgram();
				testProgram.Loop();
			}) 
			{
				Name = "MainProgram"
			}.Start();
		}
	}
}

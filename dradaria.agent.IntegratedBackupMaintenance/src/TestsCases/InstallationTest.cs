/*
 * Console entry point that constructs an Impersonator from the first three command-line arguments
 * between progress messages; fewer than three arguments make the indexing throw
 * IndexOutOfRangeException.
 */
using System;
using dradaria.agent.IntegratedBackupMaintenance;
using dradaria.agent.framework.util;

namespace dradaria.agent.IntegratedBackupMaintenance.TestsCases
{
    public static class InstallationTest
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Before Launch ExecuteProcess");
            Impersonator imp = new Impersonator(args[0], args[1], args[2]);
            Console.WriteLine("Before launching the execute");
            Console.WriteLine("after launching the execute");
        }
    }

  
}

// Stand-in for RebootMessage.exe, the program the reboot manager starts to warn the user and
// reboot the machine, and for the machine reboot itself. It is started as
//   RebootMessage.exe <type> <waitTimeReached true|false> <delayMinutes>
// and records every request as a line in <folder>/reboots.txt, where <folder> is the
// REBOOT_STANDIN_DIR environment variable, or RebootStandIn under the temp folder when it is not
// set. "true" means the delay is over: the line records the reboot as done ("REBOOT <type>").
// Otherwise the user is warned ("WARN <type> <minutes>"), and the reboot follows when the delay
// has passed.
using System;
using System.IO;

namespace RebootStandIn
{
    public static class RebootMessage
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: RebootMessage <type> <waitTimeReached> <delayMinutes>");
                return 2;
            }
            string folder = Environment.GetEnvironmentVariable("REBOOT_STANDIN_DIR");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Path.GetTempPath(), "RebootStandIn");
            }
            Directory.CreateDirectory(folder);

            string record = Path.Combine(folder, "reboots.txt");

            if (!string.Equals(args[1], "true", StringComparison.OrdinalIgnoreCase))
            {
                int minutes;
                int.TryParse(args[2], out minutes);
                Write(record, string.Format("WARN {0} {1}", args[0], minutes));
                System.Threading.Thread.Sleep(TimeSpan.FromMinutes(minutes));
            }
            Write(record, "REBOOT " + args[0]);
            return 0;
        }

        private static void Write(string record, string text)
        {
            string line = string.Format("{0:u} {1}", DateTime.UtcNow, text);
            File.AppendAllText(record, line + Environment.NewLine);
            Console.WriteLine(line);
        }
    }
}

// Stand-in for the remote control client program that the remote control task downloads and
// starts with "c[<session code>]ui[0]" (or "wf[<hex folder>]c[<session code>]ui[0]" from version
// 1.4 on). It connects nothing: it records each start as one line in sessions.log in its working
// folder (time, session code, work folder, arguments), prints the session it was given and ends
// with 0; without a session code it prints the error and ends with 1.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

[assembly: AssemblyVersion("1.4.0.0")]
[assembly: AssemblyFileVersion("1.4.0.0")]
[assembly: AssemblyProduct("Remote control client stand-in")]

namespace RemoteControlClientStandIn
{
    public static class RemoteControlClient
    {
        public static int Main(string[] args)
        {
            string arguments = string.Join(" ", args);
            Match code = Regex.Match(arguments, @"(?:^|\])c\[([^\]]*)\]");
            Match folder = Regex.Match(arguments, @"wf\[([0-9a-fA-F]*)\]");
            string workFolder = folder.Success ? FromHex(folder.Groups[1].Value) : string.Empty;

            File.AppendAllText("sessions.log", string.Format("{0:s}\t{1}\t{2}\t{3}{4}",
                DateTime.Now, code.Success ? code.Groups[1].Value : string.Empty, workFolder, arguments, Environment.NewLine));

            if (!code.Success || code.Groups[1].Value.Length == 0)
            {
                Console.Error.WriteLine("No session code given: " + arguments);
                return 1;
            }
            Console.WriteLine("Remote control session " + code.Groups[1].Value + " connected.");
            return 0;
        }

        private static string FromHex(string hex)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i + 1 < hex.Length; i += 2)
            {
                text.Append((char)Convert.ToInt32(hex.Substring(i, 2), 16));
            }
            return text.ToString();
        }
    }
}

/*
 * Produces a system uptime in milliseconds that keeps growing past the wrap of
 * Environment.TickCount, a signed 32-bit millisecond count that turns negative after about 24.9
 * days. CalculateOffset watches the sign of each reading, adds 2^32 to a running offset on each
 * positive-to-negative change, and combines that offset with the raw reading. The offset and sign
 * are saved to BootInfo.dat beside the binaries, and the file is scheduled for deletion at reboot,
 * so a restarted process resumes within the same boot. Public methods return milliseconds, a
 * TimeSpan, or a cached startup time.
 */
using System;
using System.Runtime.InteropServices;
using log4net;
using System.IO;
using System.Text;
using System.Threading;

namespace dradaria.agent.framework.util
{
    public static class SystemTicks
    {   
        [Flags]
        enum MoveFileFlags : int
        {
            MOVEFILE_REPLACE_EXISTING = 0x00000001,
            MOVEFILE_COPY_ALLOWED = 0x00000002,
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
            MOVEFILE_WRITE_THROUGH = 0x00000008,
            MOVEFILE_CREATE_HARDLINK = 0x00000010,
            MOVEFILE_FAIL_IF_NOT_TRACKABLE = 0x00000020,
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        /// <summary>
        /// Set after the first ReadInfo under offsetLock, so the file is read at most once per
        /// process.
        /// </summary>
        private static bool hasReadFile = false;
        /// <summary>
        /// Sign of the last TickCount reading seen; Unknown until the first call, or as loaded from
        /// the file.
        /// </summary>
        private static State state = State.Unknown;
        private static ulong offset = 0;
        private static object offsetLock = new object();
        private const string BOOTINFO_FILE = "BootInfo.dat";
        private static readonly string BOOTINFO_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BOOTINFO_FILE);

        private enum State
        {
            Unknown = 0,
            Positive = 1,
            Negative = 2
        }

        /// <summary>
        /// Report the most recent system startup time  
        /// </summary>
        private static DateTime? startupTime = null;
        private static object lockStartupTime = new object();

        /// <summary>
        /// Calculates new offset value each time half of uint.MaxValue is reached
        /// </summary>
        private static ulong CalculateOffset(int msCount)
        {
            lock (offsetLock)
            {
                if (!hasReadFile)
                {
                    ReadInfo();
                    hasReadFile = true;
                }

                // Zero counts as the positive side, so the reading after the wrap from -1 to 0
                // moves the state to Positive without changing the offset.
                if (msCount >= 0)
                {
                    switch (state)
                    {
                        case State.Unknown:
                            offset = 0;
                            state = State.Positive;
                            break;
                        case State.Negative:
                            state = State.Positive;
                            WriteInfo();
                            break;
                        case State.Positive:
                            //do nothing
                            break;

                    }
                }
                else
                {
                    switch (state)
                    {
                        case State.Unknown:
                            // A first reading that is already negative is taken to be after one
                            // wrap, so the offset starts at 2^32.
                            offset = (ulong)(Math.Pow(2, 32));
                            state = State.Negative;
                            break;
                        case State.Positive:
                            // Crossing from positive to negative means TickCount passed
                            // int.MaxValue, so one more 2^32 period is added and persisted.
                            offset += (ulong)(Math.Pow(2, 32));
                            state = State.Negative;
                            WriteInfo();
                            break;
                        case State.Negative:
                            //do nothing
                            break;
                    }
                }

                // Example: 1000 ms after the first wrap TickCount reads -2^31 + 1000 and the
                // offset is 2^32, giving 2^32 - (2^31 - 1000) = 2^31 + 1000, which continues on
                // from the last positive reading.
                return msCount > 0 ? offset + (uint)msCount : offset - (uint)Math.Abs(msCount);
            }
        }

      

        private static TimeSpan GetTimeSpan(ulong msCount)
        {
            // TimeSpan ticks are 100 ns, so one millisecond is 10,000 ticks; 1,500 ms becomes
            // 15,000,000 ticks, or 1.5 seconds, and results above Int64.MaxValue are clamped.
            msCount *= 10000;
            long longSpan = msCount > Int64.MaxValue ? Int64.MaxValue : msCount < 0 ? 0 : (long)msCount;
            TimeSpan span = new TimeSpan(longSpan);
            return span;

        }

        /// <summary>
        /// Flag the given file path to be deleted upon reboot
        /// </summary>
        /// <param name="filePath"></param>
        private static void MarkForDeletion(string filePath)
        {
            // A null destination with DELAY_UNTIL_REBOOT asks Windows to delete the file at the
            // next restart, so saved offsets do not outlive the current boot.
            MoveFileEx(filePath, null, SystemTicks.MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
        }

        /// <summary>
        /// Write the latest offset and state value to a file
        /// </summary>
        private static void WriteInfo()
        {
            if (offset > 0)
            {
                // Up to 10 attempts, 500 ms apart; after the last failure it gives up silently and
                // still marks the file for deletion.
                short attempts = 10;
                do
                {
                    attempts--;
                    try
                    {
                        using (TextWriter tw = new StreamWriter(BOOTINFO_PATH, false, Encoding.UTF8))
                        {
                            tw.WriteLine(offset.ToString());
                            tw.WriteLine(state.ToString());
                        }
                    }
                    catch
                    {
                        Thread.Sleep(500);
                        continue;
                    }
                    break;
                } while (attempts > 0);
                MarkForDeletion(BOOTINFO_PATH);
            }
        }

        /// <summary>
        /// Read the latest offset and state value from a file
        /// </summary>
        private static void ReadInfo()
        {
            try
            {
                if (File.Exists(BOOTINFO_PATH))
                {
                    short attempts = 10;
                    do
                    {
                        attempts--;
                    
                        try
                        {
                            using (TextReader tr = new StreamReader(BOOTINFO_PATH, Encoding.UTF8))
                            {
                                string offsetString = tr.ReadLine();
                                // An unreadable offset line falls back to 0, while a state line
                                // that does not parse throws, is caught below, and causes another
                                // attempt.
                                if (!ulong.TryParse(offsetString, out offset))
                                {
                                    offset = 0;
                                }
                                string stateString = tr.ReadLine();
                                state = (State)Enum.Parse(typeof(State), stateString);
                            }
                            break;
                        }
                        catch
                        {
                            Thread.Sleep(500);
                        }
                    } while (attempts > 0);
                }
            }
            catch
            {
                //do nothing...
            }

        }

        public static ulong GetSystemUpTimeMS()
        {
            int msCount = Environment.TickCount;
            return CalculateOffset(msCount);
        }

        public static TimeSpan GetSystemUpTimeTimeSpan()
        {
            int msCount = Environment.TickCount;
            return GetTimeSpan(CalculateOffset(msCount));
        }

        public static DateTime GetSystemStartupTime()
        {
            lock (lockStartupTime)
            {
                if (!startupTime.HasValue)
                {
                    int msSystem = Environment.TickCount;
                    ulong upTime = CalculateOffset(msSystem);

                    // Computed once from the first uptime reading and cached, so later calls
                    // return the same time even as the clock moves.
                    startupTime = DateTime.Now.Subtract(GetTimeSpan(upTime));
                }
  
                return startupTime.Value;
            }
        }
    }
}

using System;
using System.Collections;
using System.IO;
using log4net;

namespace dradaria.agent.AVDefenderUtil
{
    /// <summary>
    /// Reads the bridge's event store: the event files in the events directory whose names match
    /// a pattern, newest file first.
    /// </summary>
    public class AVDefenderServiceUtil
    {
        private static readonly AVDefenderServiceUtil instance = new AVDefenderServiceUtil();

        private AVDefenderServiceUtil() { }

        public static AVDefenderServiceUtil Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The events of the newest file matching the pattern; an empty list when none matches,
        /// null when the directory cannot be read.
        /// </summary>
        public ArrayList GeEventsFromFile(string pattern, ILog logger)
        {
            FileInfo[] files = GetEventFiles(pattern, logger);
            if (files == null)
            {
                return null;
            }
            if (files.Length == 0)
            {
                return new ArrayList();
            }
            return AVDefenderIOUtil.Instance.GetRecords(files[0].FullName, logger);
        }

        /// <summary>
        /// The events of every file matching the pattern, newest file first; an empty list when
        /// none matches, null when the directory cannot be read.
        /// </summary>
        public ArrayList GeEventsFromFileS(string pattern, ILog logger)
        {
            FileInfo[] files = GetEventFiles(pattern, logger);
            if (files == null)
            {
                return null;
            }
            ArrayList events = new ArrayList();
            foreach (FileInfo file in files)
            {
                events.AddRange(AVDefenderIOUtil.Instance.GetRecords(file.FullName, logger));
            }
            return events;
        }

        /// <summary>
        /// The latest event (largest TimeInTicks) of the newest file matching the pattern, or null.
        /// </summary>
        public AVDefenderEvent GeTheNewestEventFile(string pattern, ILog logger)
        {
            ArrayList events = GeEventsFromFile(pattern, logger);
            AVDefenderEvent newest = null;
            if (events != null)
            {
                foreach (AVDefenderEvent avDefenderEvent in events)
                {
                    if (newest == null || Ticks(avDefenderEvent) >= Ticks(newest))
                    {
                        newest = avDefenderEvent;
                    }
                }
            }
            return newest;
        }

        private static long Ticks(AVDefenderEvent avDefenderEvent)
        {
            long ticks;
            return long.TryParse(avDefenderEvent.TimeInTicks, out ticks) ? ticks : 0L;
        }

        private FileInfo[] GetEventFiles(string pattern, ILog logger)
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(AVDefenderIOUtil.Instance.AVDefenderEventsDirectory());
                FileInfo[] files = directory.GetFiles(pattern);
                Array.Sort(files, new DateCompareFileInfo());
                return files;
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to list event files {0}. Error: {1}", pattern, ex.Message);
                }
            }
            return null;
        }
    }
}

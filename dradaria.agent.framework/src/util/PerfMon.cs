using System.Diagnostics;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// The agent's own performance counters: the number of task responses waiting to be sent,
    /// the agent status and the number of scan tasks. The values are always kept; once Init has
    /// created the counter category they are also published as performance counters, until Close.
    /// </summary>
    public class PerfMon
    {
        private const string CATEGORY_NAME = "Dradaria Agent";
        private const string CATEGORY_HELP = "Internal counters of the monitoring agent";
        private const string TASK_RESPONSE_QUEUE_COUNT = "Task Response Queue Count";
        private const string CURRENT_STATUS = "Current Status";
        private const string SCAN_TASK_TABLE_COUNT = "Scan Task Table Count";

        private static readonly PerfMon instance = new PerfMon();

        private readonly object counterLock = new object();
        private int taskResponseQueueCount;
        private int currentStatus;
        private int scanTaskTableCount;
        private PerformanceCounter taskResponseQueueCounter;
        private PerformanceCounter currentStatusCounter;
        private PerformanceCounter scanTaskTableCounter;

        private PerfMon()
        {
        }

        public static PerfMon Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Creates the counter category when missing and opens the counters, starting them at the
        /// values kept so far.
        /// </summary>
        public void Init()
        {
            lock (counterLock)
            {
                if (!PerformanceCounterCategory.Exists(CATEGORY_NAME))
                {
                    CounterCreationDataCollection counters = new CounterCreationDataCollection();
                    counters.Add(new CounterCreationData(TASK_RESPONSE_QUEUE_COUNT, "Task responses waiting to be sent to the server", PerformanceCounterType.NumberOfItems32));
                    counters.Add(new CounterCreationData(CURRENT_STATUS, "Current agent status", PerformanceCounterType.NumberOfItems32));
                    counters.Add(new CounterCreationData(SCAN_TASK_TABLE_COUNT, "Scan tasks known to the agent", PerformanceCounterType.NumberOfItems32));
                    PerformanceCounterCategory.Create(CATEGORY_NAME, CATEGORY_HELP, PerformanceCounterCategoryType.SingleInstance, counters);
                }

                taskResponseQueueCounter = OpenCounter(TASK_RESPONSE_QUEUE_COUNT, taskResponseQueueCount);
                currentStatusCounter = OpenCounter(CURRENT_STATUS, currentStatus);
                scanTaskTableCounter = OpenCounter(SCAN_TASK_TABLE_COUNT, scanTaskTableCount);
            }
        }

        private static PerformanceCounter OpenCounter(string counterName, int value)
        {
            PerformanceCounter counter = new PerformanceCounter(CATEGORY_NAME, counterName, false);
            counter.RawValue = value;
            return counter;
        }

        /// <summary>
        /// Closes the counters; the values are still kept.
        /// </summary>
        public void Close()
        {
            lock (counterLock)
            {
                CloseCounter(ref taskResponseQueueCounter);
                CloseCounter(ref currentStatusCounter);
                CloseCounter(ref scanTaskTableCounter);
            }
        }

        private static void CloseCounter(ref PerformanceCounter counter)
        {
            if (counter != null)
            {
                counter.Close();
                counter = null;
            }
        }

        /// <summary>
        /// One more (true) or one less (false) task response waiting to be sent.
        /// </summary>
        public void IncTaskResponseQueueCount(bool increment)
        {
            lock (counterLock)
            {
                taskResponseQueueCount += increment ? 1 : -1;
                Publish(taskResponseQueueCounter, taskResponseQueueCount);
            }
        }

        public void SetTaskResponseQueueCount(int count)
        {
            lock (counterLock)
            {
                taskResponseQueueCount = count;
                Publish(taskResponseQueueCounter, taskResponseQueueCount);
            }
        }

        public void SetCurrentStatus(int status)
        {
            lock (counterLock)
            {
                currentStatus = status;
                Publish(currentStatusCounter, currentStatus);
            }
        }

        public void SetScanTaskTableCount(int count)
        {
            lock (counterLock)
            {
                scanTaskTableCount = count;
                Publish(scanTaskTableCounter, scanTaskTableCount);
            }
        }

        private static void Publish(PerformanceCounter counter, int value)
        {
            if (counter != null)
            {
                counter.RawValue = value;
            }
        }
    }
}

using System;
using System.Runtime.InteropServices;
using log4net;
using dradaria.agent.framework;

namespace PatchManager
{
    /// <summary>
    /// Wakes the machine from sleep at a set time so a scheduled install can run: a waitable timer
    /// armed with resume. One wake-up is set at a time.
    /// </summary>
    class SystemWakeUp
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateWaitableTimer(IntPtr lpTimerAttributes, bool bManualReset, string lpTimerName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetWaitableTimer(IntPtr hTimer, [In] ref long pDueTime, int lPeriod, IntPtr pfnCompletionRoutine, IntPtr lpArgToCompletionRoutine, bool fResume);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CancelWaitableTimer(IntPtr hTimer);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        private readonly AgentLog _logger;
        private IntPtr _timer = IntPtr.Zero;
        private DateTime? _wakeUpTime;

        public SystemWakeUp()
        {
            _logger = new AgentLog(LogManager.GetLogger(typeof(SystemWakeUp)));
        }

        /// <summary>
        /// True while a wake-up is set.
        /// </summary>
        public bool IsWakeUp
        {
            get { return _wakeUpTime.HasValue; }
        }

        /// <summary>
        /// Sets the wake-up for the given local time, replacing any earlier one. A failure is
        /// logged and leaves no wake-up set.
        /// </summary>
        public void WakeUp(DateTime wakeUpTimeLocal)
        {
            if (IsWakeUp) CancelWakeUp();
            try
            {
                _timer = CreateWaitableTimer(IntPtr.Zero, true, null);
                long dueTime = wakeUpTimeLocal.ToFileTime();
                if (_timer == IntPtr.Zero || !SetWaitableTimer(_timer, ref dueTime, 0, IntPtr.Zero, IntPtr.Zero, true))
                {
                    throw new InvalidOperationException("Waitable timer failed with error " + Marshal.GetLastWin32Error());
                }
                _wakeUpTime = wakeUpTimeLocal;
                _logger.TraceFormat("System wake up set for [{0}]", wakeUpTimeLocal);
            }
            catch (Exception e)
            {
                if (_logger.IsErrorEnabled) _logger.ErrorFormat("WakeUp => Failed to set system wake up for [{0}]. {1}", wakeUpTimeLocal, e.Message);
                ReleaseTimer();
            }
        }

        /// <summary>
        /// Removes the wake-up set by WakeUp.
        /// </summary>
        public void CancelWakeUp()
        {
            try
            {
                if (_timer != IntPtr.Zero)
                {
                    CancelWaitableTimer(_timer);
                }
                _logger.TraceFormat("System wake up for [{0}] cancelled", _wakeUpTime);
            }
            catch (Exception e)
            {
                if (_logger.IsErrorEnabled) _logger.ErrorFormat("CancelWakeUp => {0}", e.Message);
            }
            ReleaseTimer();
        }

        private void ReleaseTimer()
        {
            if (_timer != IntPtr.Zero)
            {
                CloseHandle(_timer);
                _timer = IntPtr.Zero;
            }
            _wakeUpTime = null;
        }
    }
}

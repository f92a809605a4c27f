/*
 * Routes updates-popup calls to whichever IPopupObserver was last attached, through one lazily
 * created shared instance. Until Attach is called, each query returns a fixed answer instead of
 * throwing, so callers can use it before any observer registers.
 */
using System;

namespace PopupRemoting
{
    public class PopupObserver
    {
        /// <summary>
        /// Created on the first Instance call; the private constructor makes Instance the only way
        /// to obtain it.
        /// </summary>
        private static PopupObserver _instance;
        /// <summary>
        /// Static, so one observer serves every caller in the application domain; Attach overwrites
        /// any earlier one, and attaching null restores the no-observer defaults.
        /// </summary>
        private static IPopupObserver _observer;
        
        private PopupObserver()
        {
        }
        
        public static PopupObserver Instance()
        { // the singleton object
            return _instance ?? (_instance = new PopupObserver());
        }

        public void Attach(IPopupObserver observer)
        {
            _observer = observer;
        }

        public void ApplicationShutdown()
        { // handle application exit
            if (_observer == null)
            {
                return;
            }
            _observer.ApplicationShutdown();
        }

        public bool IsUpdatesPopupVisible()
        { // check for active updates popup
            // Short-circuits: with no observer attached this returns false without calling
            // anything.
            return _observer != null && _observer.IsUpdatesPopupVisible();
        }

        public bool ShowUpdatesPopup(int numberOfUpdates, DateTime when, bool installing)
        { // show updates popup
            return _observer != null && _observer.ShowUpdatesPopup(numberOfUpdates, when, installing);
        }

        public bool CloseUpdatesPopup()
        { // close updates popup
            return _observer != null && _observer.CloseUpdatesPopup();
        }

        public string GetUpdatesPopupResponse()
        { // consume results
            // With no observer attached, this answers "scheduled" rather than null.
            return _observer == null ? "scheduled" : _observer.GetUpdatesPopupResponse();
        }

    }
    public interface IPopupObserver
    {
        void ApplicationShutdown();
        bool IsUpdatesPopupVisible();
        bool ShowUpdatesPopup(int numberOfUpdates, DateTime when, bool installing);
        bool CloseUpdatesPopup();
        string GetUpdatesPopupResponse();
    }
}

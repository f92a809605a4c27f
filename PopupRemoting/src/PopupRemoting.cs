/*
 * Exposes the popup operations to callers in another application domain. Deriving from
 * MarshalByRefObject makes remote callers hold a proxy, so each call runs here and is forwarded to
 * this domain's PopupObserver singleton.
 */
using System;

namespace PopupRemoting
{
    public class PopupRemoting : MarshalByRefObject
    {
        /// <summary>
        /// Does nothing; a remote call to it succeeds only if the proxy reaches this object.
        /// </summary>
        public void Hello()
        {
            return;
        }
        public void ApplicationShutdown()
        {
            PopupObserver.Instance().ApplicationShutdown();
        }
        public bool IsUpdatesPopupVisible()
        {
            return PopupObserver.Instance().IsUpdatesPopupVisible();
        }
        public bool ShowUpdatesPopup(int numberOfUpdates, DateTime when, bool installing)
        {
            return PopupObserver.Instance().ShowUpdatesPopup(numberOfUpdates, when, installing);
        }
        public bool CloseUpdatesPopup()
        {
            return PopupObserver.Instance().CloseUpdatesPopup();
        }
        public string GetUpdatesPopupResponse()
        {
            return PopupObserver.Instance().GetUpdatesPopupResponse();
        }
    }
}

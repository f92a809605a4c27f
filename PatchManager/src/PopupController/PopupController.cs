using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Timers;
using log4net;
using dradaria.agent.framework;

namespace PopupController
{
    /// <summary>
    /// Agent side of the updates popup. The popup runs in the logged-on user's session and
    /// publishes a PopupRemoting object on an IPC channel; this class calls it to show the popup
    /// and, when watching, polls it until the user closes the popup and then raises
    /// UpdatesPopupResponse with the user's choice.
    /// </summary>
    public class PopupController
    {
        /// <summary>
        /// IPC port name and object URI under which the user-side popup publishes PopupRemoting.
        /// </summary>
        public const string PopupPortName = "PopupRemoting";
        public const string PopupObjectUri = "PopupRemoting";

        /// <summary>
        /// Texts the popup answers GetUpdatesPopupResponse with; "scheduled" means the user made
        /// no choice and the install keeps its schedule.
        /// </summary>
        public const string ResponseApplyNow = "applynow";
        public const string ResponseApplyLater = "applylater";
        public const string ResponseScheduled = "scheduled";

        public enum UpdatesPopupUserResponse
        {
            Scheduled,
            ApplyNow,
            ApplyLater
        }

        public delegate void UpdatesPopupResponseHandler(UpdatesPopupUserResponse response);

        /// <summary>
        /// Raised when the user closed the popup after choosing to apply now or later.
        /// </summary>
        public event UpdatesPopupResponseHandler UpdatesPopupResponse;

        private const double ResponsePollInterval = 5000;

        private readonly AgentLog _logger;
        private readonly bool _watchResponses;
        private readonly Timer _responseTimer;
        private readonly object _lock = new object();

        public PopupController(bool watchResponses)
        {
            _logger = new AgentLog(LogManager.GetLogger(typeof(PopupController)));
            _watchResponses = watchResponses;
            _responseTimer = new Timer(ResponsePollInterval);
            _responseTimer.AutoReset = false;
            _responseTimer.Elapsed += OnResponseTimer;
        }

        /// <summary>
        /// True when the profile shows popups to anyone and the user-side popup answers.
        /// </summary>
        public bool CanShowUpdatesPopup(bool showAdminPopup, bool showUserPopup)
        {
            if (!showAdminPopup && !showUserPopup)
            {
                return false;
            }

            try
            {
                GetPopup().Hello();
                return true;
            }
            catch (Exception e)
            {
                if (_logger.IsWarnEnabled) _logger.WarnFormat("CanShowUpdatesPopup => Popup is not reachable. {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Shows the popup with the number of updates and the install time. Returns false when the
        /// profile shows no popups, the popup refuses or cannot be reached.
        /// </summary>
        public bool ShowUpdatesPopup(int numberOfUpdates, DateTime when, bool installing, bool showAdminPopup, bool showUserPopup)
        {
            if (!showAdminPopup && !showUserPopup)
            {
                return false;
            }

            try
            {
                if (!GetPopup().ShowUpdatesPopup(numberOfUpdates, when, installing))
                {
                    if (_logger.IsWarnEnabled) _logger.Warn("ShowUpdatesPopup => Popup refused to show");
                    return false;
                }
            }
            catch (Exception e)
            {
                if (_logger.IsErrorEnabled) _logger.ErrorFormat("ShowUpdatesPopup => {0}", e.Message);
                return false;
            }

            _logger.TraceFormat("Showing updates popup. Updates[{0}] When[{1}] Installing[{2}]", numberOfUpdates, when, installing);
            // An install already running has nothing left for the user to choose.
            if (_watchResponses && !installing)
            {
                _responseTimer.Enabled = true;
            }
            return true;
        }

        /// <summary>
        /// Maps the popup's answer; any text that is not apply-now or apply-later is Scheduled.
        /// </summary>
        private static UpdatesPopupUserResponse ParseResponse(string response)
        {
            if (string.Equals(response, ResponseApplyNow, StringComparison.OrdinalIgnoreCase)) return UpdatesPopupUserResponse.ApplyNow;
            if (string.Equals(response, ResponseApplyLater, StringComparison.OrdinalIgnoreCase)) return UpdatesPopupUserResponse.ApplyLater;
            return UpdatesPopupUserResponse.Scheduled;
        }

        private void OnResponseTimer(object sender, ElapsedEventArgs e)
        {
            UpdatesPopupUserResponse response;
            try
            {
                PopupRemoting.PopupRemoting popup = GetPopup();
                // Still open: look again at the next tick.
                if (popup.IsUpdatesPopupVisible())
                {
                    _responseTimer.Enabled = true;
                    return;
                }
                response = ParseResponse(popup.GetUpdatesPopupResponse());
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled) _logger.ErrorFormat("OnResponseTimer => Popup is gone without a response. {0}", ex.Message);
                return;
            }

            _logger.TraceFormat("Updates popup closed. Response[{0}]", response);
            var handler = UpdatesPopupResponse;
            if (response != UpdatesPopupUserResponse.Scheduled && handler != null)
            {
                handler(response);
            }
        }

        /// <summary>
        /// Proxy to the user-side popup; the IPC client channel is registered on first use unless
        /// the process already has an IPC channel.
        /// </summary>
        private PopupRemoting.PopupRemoting GetPopup()
        {
            lock (_lock)
            {
                bool hasIpc = false;
                foreach (IChannel channel in ChannelServices.RegisteredChannels)
                {
                    if (channel is IpcChannel || channel is IpcClientChannel) hasIpc = true;
                }
                if (!hasIpc)
                {
                    IDictionary props = new Hashtable();
                    props["name"] = "PopupControllerClient";
                    ChannelServices.RegisterChannel(new IpcClientChannel(props, null), false);
                }
            }
            string url = string.Format("ipc://{0}/{1}", PopupPortName, PopupObjectUri);
            return (PopupRemoting.PopupRemoting)Activator.GetObject(typeof(PopupRemoting.PopupRemoting), url);
        }
    }
}

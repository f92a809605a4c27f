// Stand-in for the update popup application that runs in the logged-on user's session. It hosts
// 008's PopupRemoting on the IPC port the agent calls (ipc://PopupRemoting/PopupRemoting), prints
// every popup it is asked to show, and answers with the user's choice: the first argument
// (applynow, applylater or scheduled) for every popup, or else a line read from the console while
// a popup is open. Started as
//   PopupStandIn.exe [answer]
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using PopupRemoting;

namespace PopupStandIn
{
    public class PopupStandIn : IPopupObserver
    {
        private readonly string _answer;
        private readonly ManualResetEvent _shutdown = new ManualResetEvent(false);
        private readonly object _lock = new object();
        private bool _visible;
        private string _response = "scheduled";

        private PopupStandIn(string answer)
        {
            _answer = answer;
        }

        public static int Main(string[] args)
        {
            var popup = new PopupStandIn(args.Length > 0 ? args[0] : null);
            PopupObserver.Instance().Attach(popup);
            ChannelServices.RegisterChannel(new IpcChannel("PopupRemoting"), false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(PopupRemoting.PopupRemoting), "PopupRemoting", WellKnownObjectMode.Singleton);
            Console.WriteLine("Popup listening on ipc://PopupRemoting/PopupRemoting");

            new Thread(popup.ReadAnswers) { IsBackground = true }.Start();
            popup._shutdown.WaitOne();
            return 0;
        }

        private void ReadAnswers()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Answer(line.Trim());
            }
        }

        /// <summary>
        /// The user's choice for the open popup, which closes it.
        /// </summary>
        private void Answer(string response)
        {
            lock (_lock)
            {
                if (!_visible)
                {
                    Console.WriteLine("No popup is open");
                    return;
                }
                _response = response;
                _visible = false;
            }
            Console.WriteLine("Answered: {0}", response);
        }

        public void ApplicationShutdown()
        {
            Console.WriteLine("Shutdown asked");
            _shutdown.Set();
        }

        public bool IsUpdatesPopupVisible()
        {
            lock (_lock)
            {
                return _visible;
            }
        }

        public bool ShowUpdatesPopup(int numberOfUpdates, DateTime when, bool installing)
        {
            if (installing)
            {
                Console.WriteLine("Updates popup: installing {0} update(s) now", numberOfUpdates);
                return true;
            }
            Console.WriteLine("Updates popup: {0} update(s) to install at {1}", numberOfUpdates, when);
            lock (_lock)
            {
                _visible = true;
            }
            if (_answer != null)
            {
                Answer(_answer);
            }
            else
            {
                Console.WriteLine("Answer applynow, applylater or scheduled:");
            }
            return true;
        }

        public bool CloseUpdatesPopup()
        {
            lock (_lock)
            {
                _visible = false;
            }
            Console.WriteLine("Updates popup closed");
            return true;
        }

        /// <summary>
        /// The last answer, once: later calls answer "scheduled" until the user chooses again.
        /// </summary>
        public string GetUpdatesPopupResponse()
        {
            lock (_lock)
            {
                string response = _response;
                _response = "scheduled";
                return response;
            }
        }
    }
}

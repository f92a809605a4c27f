using System;
using System.Diagnostics;
using System.Windows.Forms;

using dradaria.agent.framework;
using dradaria.agent.module.RemoteExecutionModule.RemoteExecutionHelpers;

namespace dradaria.agent.module.RemoteExecutionModule.NTRCloud
{
    /// <summary>
    /// Asks the logged on user whether a remote control session may start: a window with the
    /// message and Yes / No that closes by itself after the time limit. When it closes,
    /// OnExitOpenMessage4NTRConnection tells the answer: 1 allowed, 0 refused, 2 no answer in
    /// time (also when no window can be shown, as nobody can answer then).
    /// </summary>
    public class Message4NTRConnect
    {
        public delegate void ExitOpenMessage4NTRConnectionHandler(object sender, RetValEventArgs e);

        public event ExitOpenMessage4NTRConnectionHandler OnExitOpenMessage4NTRConnection;

        public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        private const int ALLOWED = 1;
        private const int REFUSED = 0;
        private const int NO_ANSWER = 2;

        private readonly string message;
        private readonly int timeOutInSec;
        private readonly string userName;
        private readonly AgentLog logger;

        public Message4NTRConnect(string message, int timeOutInSec, string userName, AgentLog logger)
        {
            this.message = message;
            this.timeOutInSec = timeOutInSec;
            this.userName = userName;
            this.logger = logger;
        }

        /// <summary>
        /// Shows the question and waits for the answer or the time limit; runs on its own thread.
        /// </summary>
        public void OpenMessage4NTRConnection()
        {
            int answer = NO_ANSWER;
            string user = string.Empty;
            try
            {
                uint sessionID;
                if (GetTargetSession(WTS_CURRENT_SERVER_HANDLE, out sessionID))
                {
                    user = GetDomainUserName(WTS_CURRENT_SERVER_HANDLE, sessionID);
                }
                answer = Ask();
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Message4NTRConnect: the question could not be shown to {0}: {1}", user, e.Message);
            }
            ExitOpenMessage4NTRConnectionHandler handler = OnExitOpenMessage4NTRConnection;
            if (handler != null)
            {
                handler(this, new RetValEventArgs(answer, user));
            }
        }

        private int Ask()
        {
            int answer = NO_ANSWER;
            using (Form form = new Form())
            using (Timer timer = new Timer())
            {
                form.Text = "Remote control";
                form.TopMost = true;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.ClientSize = new System.Drawing.Size(360, 120);
                Label label = new Label();
                label.Text = message;
                label.SetBounds(10, 10, 340, 60);
                Button yes = new Button();
                yes.Text = "Yes";
                yes.SetBounds(180, 80, 80, 28);
                yes.Click += delegate { answer = ALLOWED; form.Close(); };
                Button no = new Button();
                no.Text = "No";
                no.SetBounds(270, 80, 80, 28);
                no.Click += delegate { answer = REFUSED; form.Close(); };
                form.Controls.AddRange(new Control[] { label, yes, no });
                timer.Interval = Math.Max(1, timeOutInSec) * 1000;
                timer.Tick += delegate { timer.Stop(); form.Close(); };
                timer.Start();
                Application.Run(form);
            }
            logger.InfoFormat("Message4NTRConnect: answer of {0}: {1}", userName, answer);
            return answer;
        }

        /// <summary>
        /// The session of the user to ask: the session this agent runs in.
        /// </summary>
        public static bool GetTargetSession(IntPtr server, out uint sessionID)
        {
            sessionID = (uint)Process.GetCurrentProcess().SessionId;
            return true;
        }

        public static string GetDomainUserName(IntPtr server, uint sessionID)
        {
            return Environment.UserDomainName + "\\" + Environment.UserName;
        }
    }
}

/*
 * Listens on the loopback for the platform, which sends newline-terminated text commands. Start
 * opens the listener and an accept thread, and each connection gets its own background thread that
 * reads lines until the peer closes. Each line goes to Dispatch, which stores the session or feed
 * value and raises the matching event on that reader thread, so handlers run there. Stop closes
 * the listener, which ends the accept loop through its exception.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using com.quadaro.commons;
using Util;

namespace QuadaRoAgentServer.applications
{
    /// <summary>
    /// The platform channel: the platform connects on the loopback and sends lines that set the
    /// session and the feed status, or ask for the dashboard or a free-trial warning.
    /// </summary>
    public class ApplicationSingleton
    {
        public delegate void ValueChanged(int value);

        public static readonly ApplicationSingleton Instance = new ApplicationSingleton();

        /// <summary>
        /// Read by Scheduler before each download to end a pass early.
        /// </summary>
        public static bool closing;

        public event ValueChanged SessionChanged;
        public event ValueChanged FeedStatusChanged;
        public event DelegateUtils.NoParameter OnShowDashboard;
        public event DelegateUtils.StringParameter OnShowFreeTrialsEnvNotAllowWarning;
        public event DelegateUtils.StringParameter OnShowFreeTrialEndingWarning;

        /// <summary>
        /// Zero until the platform sends a session line; Scheduler treats zero or less as no
        /// session.
        /// </summary>
        private int sessionID;
        private int feedStatus;
        private TcpListener listener;

        public int getSessionID()
        {
            return sessionID;
        }

        public int getFeedStatus()
        {
            return feedStatus;
        }

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            // A background thread, so the accept loop never keeps the process alive.
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            // Makes the blocked AcceptTcpClient throw, which ends Listen; open connections keep
            // being served until their peers close.
            listener.Stop();
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex)
            {
                // Also reached on Stop, when AcceptTcpClient throws on the closed listener.
                Log4NetHelper.LogInstance.Debug("The platform channel is closed", ex);
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (StreamReader reader = new StreamReader(client.GetStream()))
            {
                string line;
                // ReadLine returns null when the platform closes its end, which ends this thread
                // and disposes the client.
                while ((line = reader.ReadLine()) != null)
                {
                    try
                    {
                        // A bad line is logged and skipped; the connection stays open for the next
                        // line.
                        Dispatch(line);
                    }
                    catch (Exception ex)
                    {
                        Log4NetHelper.LogInstance.Warn("Skipped the platform's line: " + line, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the value that the line names and raises its event.
        /// </summary>
        internal void Dispatch(string line)
        {
            // Splits at the first space only, so an argument keeps its inner spaces: "trial-ending
            // Ends in 3 days" gives the command "trial-ending" and the argument "Ends in 3 days".
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            // A bare command gets a null argument; for session or feed, int.Parse then throws and
            // Serve logs the line.
            string argument = words.Length > 1 ? words[1] : null;
            switch (words[0])
            {
                case "session":
                    // Stored before the event fires, so handlers calling getSessionID see the new
                    // session.
                    sessionID = int.Parse(argument);
                    SessionChanged?.Invoke(sessionID);
                    break;
                case "feed":
                    feedStatus = int.Parse(argument);
                    FeedStatusChanged?.Invoke(feedStatus);
                    break;
                case "dashboard":
                    OnShowDashboard?.Invoke();
                    break;
                case "trial-env":
                    OnShowFreeTrialsEnvNotAllowWarning?.Invoke(argument);
                    break;
                case "trial-ending":
                    OnShowFreeTrialEndingWarning?.Invoke(argument);
                    break;
                default:
                    // Unknown commands throw so that Serve logs them as skipped.
                    throw new ArgumentException("Unknown line");
            }
        }
    }
}

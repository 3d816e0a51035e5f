/*
 * Routes trace events to handlers that run on a Windows Forms UI thread. TraceEvent builds a
 * timestamped message and posts it with BeginInvoke on MainForm to the LogDispatcher handlers, for
 * Error, Warning and Information events only. A StatusInformation passed among the arguments goes
 * separately to the StatusInfoDispatcher handlers. Nothing is delivered until MainForm is set.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using Logging;

namespace TalsaNia
{
    /// <summary>
    /// Class used like Logger
    /// </summary>
    public class LogTraceListener : TraceListener
    {
        public delegate void LogDispatcherDelegate(string text, TraceEventType eventType);
        /// <summary>
        /// The events use explicit add/remove so the combined handlers sit in private fields that
        /// TraceEvent can hand to BeginInvoke.
        /// </summary>
        private LogDispatcherDelegate m_LogDispatcher;
        public event LogDispatcherDelegate LogDispatcher
        {
            add { m_LogDispatcher += value; }
            remove { m_LogDispatcher -= value; }
        }
        
        public delegate void LogStatusInformationDispatcherDelegate(string text, TraceEventType eventType, StatusInformation statusInfo);
        private LogStatusInformationDispatcherDelegate m_LogStatusInformationDispatcher;
        public event LogStatusInformationDispatcherDelegate StatusInfoDispatcher
        {
            add { m_LogStatusInformationDispatcher += value; }
            remove { m_LogStatusInformationDispatcher -= value; }
        }

        /// <summary>
        /// The form whose thread runs the handlers. While it is null, TraceEvent drops every event.
        /// </summary>
        private Form mainForm;
        public Form MainForm
        {
            get { return mainForm; }
            set { mainForm = value; }
        }

        #region TraceListener Members
        /// <summary>
        /// All Write and WriteLine overloads discard their input, so plain Trace.Write output never
        /// reaches the handlers.
        /// </summary>
        public override void WriteLine(object o)
        {
        }

        public override void WriteLine(object o, string category)
        {
        }

        public override void WriteLine(string message)
        {
        }

        public override void WriteLine(string message, string category)
        {
        }

        public override void Write(object o)
        {
        }

        public override void Write(object o, string category)
        {
        }

        public override void Write(string message)
        {
        }

        public override void Write(string message, string category)
        {
        }

        /// <summary>
        /// format is appended as-is rather than filled in from args. Each argument follows on its
        /// own " &gt;&gt;&gt; " line. For example, (Warning, "Save failed", "disk full",
        /// statusInfo) logs "&lt;now&gt; Save failed\r\n &gt;&gt;&gt; disk full" and posts ("Save
        /// failed", Warning, statusInfo) to the status handlers.
        /// </summary>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            StringBuilder sb = new StringBuilder();
            StatusInformation stat_info = null;
            sb.Append(DateTime.Now.ToString());
            sb.Append(" ");
            sb.Append(format);
            
            if (args.Length > 0)
            {
                foreach (object o in args)
                {
                    // A null argument adds nothing.
                    if (o == null)
                        continue;
                    if (o.GetType() == typeof(string))
                    {
                        sb.Append("\r\n >>> ");
                        sb.Append((string)o);
                    }
                    else if (o.GetType() == typeof(StatusInformation))
                    {
                        // StatusInformation is not added to the text. If several are passed, the
                        // last one is used.
                        stat_info = (StatusInformation)o;
                    }
                    else if (o.GetType().IsSubclassOf(typeof(Exception)))
                    {
                        // Exceptions and all other objects are appended through ToString in the
                        // same way.
                        sb.Append("\r\n >>> ");
                        sb.Append(o.ToString());
                    }
                    else
                    {
                        sb.Append("\r\n >>> ");
                        sb.Append(o.ToString());
                    }
                }
            }

            if (this.MainForm == null)
                return;
            // Other event types, such as Verbose, are not sent to the log handlers.
            switch (eventType)
            {
                case TraceEventType.Error:
                case TraceEventType.Warning:
                case TraceEventType.Information:
                    this.MainForm.BeginInvoke(m_LogDispatcher, new object[] { sb.ToString(), eventType });
                    break;
            }
            // Sent whatever the event type, with the raw format text and no timestamp.
            if (stat_info != null)
                this.MainForm.BeginInvoke(m_LogStatusInformationDispatcher, new object[] { format, eventType, stat_info });

        }

        /// <summary>
        /// Same filtering and timestamping as the overload above, but with no argument lines and no
        /// status information.
        /// </summary>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            if (this.MainForm != null)
            {
                switch (eventType)
                {
                    case TraceEventType.Error:
                    case TraceEventType.Warning:
                    case TraceEventType.Information:
                        string msg = DateTime.Now.ToString() + " " + message;
                        this.MainForm.BeginInvoke(m_LogDispatcher, new object[] { msg, eventType });
                        break;
                }
            }
        }

        #endregion
    }
}

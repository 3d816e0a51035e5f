/*
 * A read-only text window without word wrap, to which Add appends one line per event, prefixed by
 * the event type, as in "Error: ...". A close by the user only hides the window, so its text is
 * kept.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace QuadaRoCommonLibrary
{
    /// <summary>
    /// The log window: a line for each trace event. Closing it hides it.
    /// </summary>
    public class LogForm : Form
    {
        internal TextBox text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };

        public LogForm()
        {
            Text = "Strategy Network Services - Log";
            Width = 640;
            Controls.Add(text);
            FormClosing += (sender, e) =>
            {
                e.Cancel = e.CloseReason == CloseReason.UserClosing;
                if (e.Cancel)
                    Hide();
            };
        }

        public void Add(string line, TraceEventType eventType)
        {
            // AppendText also moves the view to the new end of the text.
            text.AppendText(eventType + ": " + line + Environment.NewLine);
        }
    }
}

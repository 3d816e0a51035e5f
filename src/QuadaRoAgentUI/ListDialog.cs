/*
 * A details-view ListView with five columns, whose rows each carry their Info in Tag. The
 * selection drives the workspace button, and AgentUI reads Selected when that button or a row is
 * clicked. A close by the user is cancelled and turned into Hide, so the same instance can be
 * shown again; other close reasons proceed.
 */
using System;
using System.Windows.Forms;
using QuadaRoAgentUI.Interactions;

namespace QuadaRoAgentUI
{
    /// <summary>
    /// A window that lists rows of Info, with a button that opens the selected row's sample
    /// workspace. Closing it hides it.
    /// </summary>
    public class ListDialog : Form, IUIDialog
    {
        internal ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
        internal Button workspaceButton = new Button { Dock = DockStyle.Bottom, Text = "Open sample workspace", Enabled = false };

        public ListDialog(string caption)
        {
            Text = caption;
            Width = 640;
            foreach (string column in new[] { "Name", "Status", "Expiration", "Trial end", "Minimum build" })
                list.Columns.Add(column, 120);
            // Recomputed on every selection change, so the button is disabled whenever nothing is
            // selected.
            list.SelectedIndexChanged += delegate { workspaceButton.Enabled = Selected != null && Selected.hasWorkspace; };
            Controls.Add(list);
            Controls.Add(workspaceButton);
            FormClosing += (sender, e) =>
            {
                e.Cancel = e.CloseReason == CloseReason.UserClosing;
                if (e.Cancel)
                    Hide();
            };
        }

        internal Info Selected
        {
            // Null when nothing is selected; MultiSelect is off, so at most one row is selected.
            get { return list.SelectedItems.Count > 0 ? (Info)list.SelectedItems[0].Tag : null; }
        }

        public void Show(bool show)
        {
            Visible = show;
        }

        public void Clear()
        {
            list.Items.Clear();
        }

        public void Add(Info info)
        {
            // Names must be unique within a dialog because they are the row keys.
            if (list.Items.ContainsKey(info.name))
                throw new ArgumentException("Already listed: " + info.name);

            // A free-trial warning carries in tagData whether free trials are not allowed here.
            string status = info.tagData is bool ? ((bool)info.tagData ? "free trials are not allowed here" : "free trial ending") : info.status.ToString();
            // The name is both the row's key, used by RemoveByKey, and its first column's text.
            ListViewItem row = list.Items.Add(info.name, info.name, 0);
            row.Tag = info;
            row.SubItems.AddRange(new[] { status, Date(info.expiration), Date(info.trialFinalization), info.MinBuild });
        }

        private static string Date(DateTime date)
        {
            // DateTime.MinValue, the default for an unset date, shows as an empty cell.
            return date == DateTime.MinValue ? string.Empty : date.ToShortDateString();
        }
    }
}

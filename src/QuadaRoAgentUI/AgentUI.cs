/*
 * Builds and drives the agent's windows through calls from other code, and reports user actions
 * back as events. InitStatusWindow must run before any other member. It creates the four list
 * dialogs, wires their workspace buttons and the dashboard's refresh button and double-click, and
 * creates the three status windows. Dashboard rows are keyed by item name. Marking an item removes
 * any row of that name before adding the new one, so the duplicate check in ListDialog.Add is not
 * hit.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QuadaRoAgentUI.Interactions;
using Util;

namespace QuadaRoAgentUI
{
    /// <summary>
    /// The agent's windows: the dashboard with its status bar, the versions, downloads and
    /// free-trial dialogs, the status windows and the prompts.
    /// </summary>
    public class AgentUI
    {
        public enum StatusBarInfoType
        {
            idle,
            busy,
            error
        }

        public class StatusBarInfo
        {
            public string hint;
            public string message;
            public string details;
            public Exception error;
        }

        public delegate void TagClicked(object tag);

        public event TagClicked OnItemClicked;
        public event TagClicked OnWorkspaceClicked;
        public event DelegateUtils.NoParameter OnRefreshSubscriptions;
        public event DelegateUtils.StringParameter OnUpdateWorkspaceButton;

        public bool PromptUserWithStatusDialog { get; set; }

        public ListDialog DashboardDialog, VersionsDialog, DownloadDialog, TrialExpirationDialog;

        /// <summary>
        /// Tooltips are enabled so that the status label's hint shows on hover.
        /// </summary>
        internal StatusStrip statusBar = new StatusStrip { ShowItemToolTips = true };
        internal ToolStripStatusLabel statusLabel = new ToolStripStatusLabel();
        internal Form connectingDialog, workOfflineDialog, welcomeDialog;

        public void InitStatusWindow()
        {
            DashboardDialog = new ListDialog("Strategy Network Services");
            VersionsDialog = new ListDialog("Versions");
            DownloadDialog = new ListDialog("Downloads");
            TrialExpirationDialog = new ListDialog("Free trials");
            // Each handler captures its own dialog, so the button passes that dialog's selected
            // row. The button is enabled only when a row with a workspace is selected.
            foreach (ListDialog dialog in new[] { DashboardDialog, VersionsDialog, DownloadDialog, TrialExpirationDialog })
                dialog.workspaceButton.Click += delegate { OnWorkspaceClicked?.Invoke(dialog.Selected.targetForWorkspace); };

            // Passes the selected row's tagData, not the Info itself.
            DashboardDialog.list.DoubleClick += delegate { OnItemClicked?.Invoke(DashboardDialog.Selected.tagData); };
            Button refreshButton = new Button { Dock = DockStyle.Top, Text = "Refresh" };
            refreshButton.Click += delegate { OnRefreshSubscriptions?.Invoke(); };
            statusBar.Items.Add(statusLabel);
            DashboardDialog.Controls.Add(refreshButton);
            DashboardDialog.Controls.Add(statusBar);

            connectingDialog = StatusWindow("Connecting to the subscription server...");
            workOfflineDialog = StatusWindow("The platform's feed is down: working offline.");
            welcomeDialog = StatusWindow("Welcome to Strategy Network Services.");
        }

        private static Form StatusWindow(string text)
        {
            // Has no close or minimize buttons; it is shown and hidden through the Show methods
            // below.
            Form window = new Form { Text = "Strategy Network Services", Size = new Size(360, 100), ControlBox = false, ShowInTaskbar = false };
            window.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            return window;
        }

        public void ShowConnectingDialog(bool show)
        {
            connectingDialog.Visible = show;
        }

        public bool IsConnectingDialogVisible()
        {
            return connectingDialog.Visible;
        }

        public void ShowWorkOfflineDialog(bool show)
        {
            workOfflineDialog.Visible = show;
        }

        public void ShowWelcomeDialog(bool show)
        {
            welcomeDialog.Visible = show;
        }

        public void HideDialogs()
        {
            // Hides all seven windows without disposing them, so they can be shown again.
            foreach (Form dialog in new Form[] { DashboardDialog, VersionsDialog, DownloadDialog, TrialExpirationDialog, connectingDialog, workOfflineDialog, welcomeDialog })
                dialog.Hide();
        }

        /// <summary>
        /// A prompt that is not modal, so that the updates already queued go on.
        /// </summary>
        public void ShowDialog(string caption, string content, string advancedContent)
        {
            // A new form is built on every call.
            Form prompt = new Form { Text = caption, Size = new Size(480, 240) };
            prompt.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = content + Environment.NewLine + Environment.NewLine + advancedContent });
            prompt.Show();
        }

        /// <summary>
        /// The three Mark methods share one body; the row's status text comes from the Info the
        /// caller filled in.
        /// </summary>
        public void MarkItemAsActive(Info info)
        {
            MarkItem(info);
        }

        public void MarkItemAsExpired(Info info)
        {
            MarkItem(info);
        }

        public void MarkItemAsExpiring(Info info)
        {
            MarkItem(info);
        }

        /// <summary>
        /// Adds the item's row to the dashboard, or replaces it, with the status the caller set.
        /// </summary>
        private void MarkItem(Info info)
        {
            // Removing first turns re-marking a listed item into a replacement instead of an
            // ArgumentException from Add.
            RemoveItem(info.name);
            DashboardDialog.Add(info);
        }

        public void RemoveItem(string name)
        {
            // Matches the key that ListDialog.Add gives each row, which is the item name; an
            // absent name removes nothing.
            DashboardDialog.list.Items.RemoveByKey(name);
        }

        public void Reset()
        {
            // Clears only the dashboard's rows; the other dialogs keep theirs.
            DashboardDialog.Clear();
        }

        public void ShowStatusBar(bool show)
        {
            statusBar.Visible = show;
        }

        public void StatusBarUpdate(StatusBarInfoType type, StatusBarInfo info)
        {
            // Replaces the previous text; the hint appears as the label's tooltip.
            statusLabel.Text = info.message;
            statusLabel.ToolTipText = info.hint;
        }
    }
}

/*
 * Drives the agent's windows through the shared Agent fixture. Each test starts a subscription
 * session, dispatches platform lines or clicks tray and dialog buttons, then checks which dialogs
 * are visible and what their list rows or status text show. Rows are looked up by key in a
 * ListView and read from their second column through Status. Tray items are found by their text on
 * the context menu of a private NotifyIcon field, reached by reflection. The Exit test disposes
 * the form and sets the closing flag, so any form test that runs after it on this fixture has no
 * live form to work with.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Logging;
using QuadaRoAgentCommon.datacontracts.enumerations;
using QuadaRoAgentServer;
using QuadaRoAgentServer.applications;
using QuadaRoAgentServer.packageProcess;
using QuadaRoAgentServer.subscriptions;
using QuadaRoAgentUI;
using QuadaRoCommonLibrary;
using Util;
using Xunit;

namespace TelraRo.Tests
{
    public partial class AgentTests
    {
        /// <summary>
        /// Returns the second column of the row keyed by name, or null when no row has that key, so
        /// a condition can be tested before the row exists without throwing.
        /// </summary>
        private static string Status(ListDialog dialog, string name)
        {
            ListViewItem row = dialog.list.Items[name];
            return row == null ? null : row.SubItems[1].Text;
        }

        private void ClickTrayItem(string text)
        {
            // Single throws when no item, or more than one, has this text, so a renamed or
            // duplicated menu entry fails the test instead of clicking the wrong item.
            Agent.Field<NotifyIcon>(agent.form, "notifyIconTray").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == text).PerformClick();
        }

        [Fact]
        public void DashboardShowsEachItemWithTheStatusMainFormChose()
        {
            // Session 7 yields the five items that ServerTests lists by name, one dashboard row
            // for each item.
            agent.Session(7);
            ListDialog dashboard = agent.UI.DashboardDialog;
            Assert.True(agent.Until(() => dashboard.list.Items.Count == 5
                && Status(dashboard, "Trend Rider") == "active"
                && Status(dashboard, "Mean Reverter") == "expired"
                && Status(dashboard, "Scalper") == "pending"));
        }

        [Fact]
        public void ClickingAnItemListsItsVersions()
        {
            agent.Session(7);
            ListDialog dashboard = agent.UI.DashboardDialog;
            // The row must exist before it can be selected, because the key indexer below returns
            // null for a missing row.
            agent.Until(() => dashboard.list.Items.ContainsKey("Breakout"));
            agent.Ui(() =>
            {
                dashboard.list.Items["Breakout"].Selected = true;
                // OnDoubleClick is protected on Control, so reflection raises the double click on
                // the list while the Breakout row is selected.
                return typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dashboard.list, new object[] { EventArgs.Empty });
            });
            Assert.True(agent.Until(() => agent.UI.VersionsDialog.Visible && Status(agent.UI.VersionsDialog, "3.2") == "aboutToExpire"));
        }

        [Fact]
        public void RefreshButtonRefreshesTheSubscriptions()
        {
            agent.Session(7);
            // The wait handle records the event and lets the test block for it for up to ten
            // seconds below.
            ManualResetEvent received = new ManualResetEvent(false);
            DelegateUtils.NoParameter handler = () => received.Set();
            Program.manager.scheduler.OnSubscriptionReceived += handler;
            agent.Ui(() =>
            {
                agent.UI.DashboardDialog.Show(true);
                agent.UI.DashboardDialog.Controls.OfType<Button>().Single(button => button.Text == "Refresh").PerformClick();
                return true;
            });
            bool refreshed = received.WaitOne(10000);
            // Removed before asserting, so the handler does not stay on the shared scheduler even
            // when the wait timed out.
            Program.manager.scheduler.OnSubscriptionReceived -= handler;
            Assert.True(refreshed);
        }

        [Fact]
        public void CompletedDownloadOpensTheDownloadsDialog()
        {
            // A new packages folder means no earlier test has left a downloaded package for these
            // versions.
            FreshPackagesFolder();
            ListDialog downloads = agent.UI.DownloadDialog;
            agent.Ui(() => { downloads.Show(false); return true; });
            EventHandler statusDuringRebuild = null;
            // Runs only on the first visibility change of the downloads dialog: it unsubscribes
            // itself first, then sets the first version of Scalper to Downloaded on a separate
            // thread and waits up to one second for it.
            statusDuringRebuild = delegate
            {
                downloads.VisibleChanged -= statusDuringRebuild;
                Thread status = new Thread(() => ItemSingleton.Instance.UpdateVersionStatus(ItemSingleton.Instance.getItemByName("Scalper").Versions[0], VersionStatus.Downloaded));
                status.Start();
                status.Join(1000);
            };
            downloads.VisibleChanged += statusDuringRebuild;
            agent.Session(7);
            // With the dialog hidden beforehand, it has to be the session that shows it, with four
            // rows.
            Assert.True(agent.Until(() => downloads.Visible && downloads.list.Items.Count == 4));

            // Hidden again, so only DownloadsCompleted can make it visible for the next check.
            agent.Ui(() => { downloads.Show(false); return true; });
            PackageDownloader.Instance.DownloadsCompleted();
            Assert.True(agent.Until(() => downloads.Visible && downloads.list.Items.ContainsKey("Scalper")));
        }

        [Fact]
        public void TrialWarningOpensTheFreeTrialDialogOnce()
        {
            agent.Session(7);
            ListDialog trials = agent.UI.TrialExpirationDialog;
            // Hidden and emptied first, so the visibility and both rows checked below come only
            // from these dispatches.
            agent.Ui(() => { trials.Show(false); trials.Clear(); return true; });
            ApplicationSingleton.Instance.Dispatch("trial-ending Swing Trial");
            // The same warning twice must still leave a single row for Swing Trial, giving two
            // rows in all.
            ApplicationSingleton.Instance.Dispatch("trial-ending Swing Trial");
            ApplicationSingleton.Instance.Dispatch("trial-env Breakout");
            Assert.True(agent.Until(() => trials.Visible && trials.list.Items.Count == 2
                && Status(trials, "Swing Trial") == "free trial ending"
                && Status(trials, "Breakout") == "free trials are not allowed here"));
        }

        [Fact]
        public void FeedUpAndDownHideAndShowTheOfflineDialog()
        {
            // Dispatched directly, with no session, so only the feed line affects the offline
            // dialog here.
            ApplicationSingleton.Instance.Dispatch("feed 1");
            Assert.True(agent.Until(() => !agent.UI.workOfflineDialog.Visible));
            ApplicationSingleton.Instance.Dispatch("feed 0");
            Assert.True(agent.Until(() => agent.UI.workOfflineDialog.Visible));
        }

        [Fact]
        public void EmptySubscriptionListPromptsNoSubscriptionsFound()
        {
            // Folder 9 holds a valid subscriptions document with no entries.
            Directory.CreateDirectory(Path.Combine(agent.server, "9"));
            File.WriteAllText(Path.Combine(agent.server, "9", "subscriptions.xml"), "<Subscriptions />");
            agent.Session(9);
            // The prompt is matched by its window title among all open forms.
            Assert.True(agent.Until(() => Application.OpenForms.Cast<Form>().Any(form => form.Text == "No subscriptions found" && form.Visible)));
        }

        [Fact]
        public void TraceEventReachesTheLogWindowAndTheStatusBar()
        {
            // The three values after the message are format arguments; the log is expected to show
            // the first after " >>> ", and the StatusInformation hint is expected as the status
            // label's tooltip.
            Trace.TraceWarning("Checking the log", "an argument", null, new StatusInformation { Type = StatusInformation.StatusInformationType.Error, Hint = "a hint" });
            // Both the log form and its text box are private fields, so they are read through
            // Agent.Field by reflection.
            TextBox log = Agent.Field<TextBox>(Agent.Field<LogForm>(agent.form, "logForm"), "text");
            Assert.True(agent.Until(() => log.Text.Contains("Warning: ") && log.Text.Contains("Checking the log") && log.Text.Contains(" >>> an argument")
                && agent.UI.statusLabel.Text == "Checking the log" && agent.UI.statusLabel.ToolTipText == "a hint"));
        }

        [Fact]
        public void LaunchDashboardShowsTheDashboard()
        {
            Assert.True(agent.Ui(() =>
            {
                // Hidden first, so visibility afterwards can only come from the tray click.
                agent.UI.DashboardDialog.Show(false);
                ClickTrayItem("Launch Dashboard");
                return agent.UI.DashboardDialog.Visible;
            }));
        }

        [Fact]
        public void ExitClosesTheFormAtOnceWhenNoElisRuns()
        {
            // The five second bound checks that, with no Elis process running, the form closes
            // without waiting.
            Stopwatch watch = Stopwatch.StartNew();
            agent.Ui(() =>
            {
                ClickTrayItem("Exit");
                return true;
            });
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
            Assert.True(ApplicationSingleton.closing);
            Assert.True(agent.form.IsDisposed);
        }
    }
}

/*
 * Exercises the agent's server side against the shared Agent fixture. Subscription sessions read
 * documents from numbered folders under the fixture's server folder, fill ItemSingleton and
 * download packages into ServicesLoader.PackagesFolder. Platform lines arrive as text over a TCP
 * connection to the fixture's port. Tests attach local handlers to singleton and scheduler events
 * and remove them before asserting, so no handler outlives its test on these shared objects.
 * Static settings such as ApplicationSingleton.closing and ServicesLoader.ElisPath are changed for
 * one test and set back inside it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using QuadaRoAgentCommon.datacontracts.enumerations;
using QuadaRoAgentCommon.datacontracts.subscriptions;
using QuadaRoAgentServer;
using QuadaRoAgentServer.applications;
using QuadaRoAgentServer.packageProcess;
using QuadaRoAgentServer.subscriptions;
using QuadaRoAgentServer.utils;
using Util;
using Xunit;

namespace TelraRo.Tests
{
    [TestCaseOrderer("TelraRo.Tests.ExitLast", "TelraRo.Tests")]
    public partial class AgentTests : IClassFixture<Agent>
    {
        /// <summary>
        /// IClassFixture supplies one Agent that every test in the class shares, so any state a
        /// test leaves behind is visible to the tests that follow.
        /// </summary>
        private readonly Agent agent;

        public AgentTests(Agent agent)
        {
            this.agent = agent;
        }

        private void FreshPackagesFolder()
        {
            // GetRandomFileName returns a new name on each call, so downloads go to a folder no
            // earlier test used; the setting is static and stays for later tests.
            ServicesLoader.PackagesFolder = Path.Combine(agent.server, Path.GetRandomFileName());
        }

        [Fact]
        public void PassFillsTheItemsAndDownloadsTheirPackagesUnlessClosing()
        {
            FreshPackagesFolder();
            // With closing set, the session must fill the items but create no workspaces; the flag
            // is cleared right after so the next session downloads.
            ApplicationSingleton.closing = true;
            agent.Session(7);
            ApplicationSingleton.closing = false;
            List<Item> items = ItemSingleton.Instance.getCurrentItems();
            Assert.Equal(new[] { "Trend Rider", "Mean Reverter", "Breakout", "Scalper", "Swing Trial" }, items.Select(item => item.Name));
            Assert.DoesNotContain(items.SelectMany(item => item.Versions), PackageDownloader.HasWorkspace);

            agent.Session(7);
            foreach (Strategy version in ItemSingleton.Instance.getCurrentItems().SelectMany(item => item.Versions))
                Assert.Equal(version.StatusValue != VersionStatus.Pending, PackageDownloader.HasWorkspace(version));
        }

        [Fact]
        public void SecondPassAddsUpdatesAndRemovesItems()
        {
            agent.Session(7);
            Directory.CreateDirectory(Path.Combine(agent.server, "8"));
            // Folder 8 holds the folder 7 document with every occurrence of "Scalper" renamed, so
            // one item disappears and a new one appears while the rest stay.
            File.WriteAllText(Path.Combine(agent.server, "8", "subscriptions.xml"),
                File.ReadAllText(Path.Combine(agent.server, "7", "subscriptions.xml")).Replace("Scalper", "Scalper Pro"));
            List<string> events = new List<string>();
            ItemSingleton.ItemChanged added = item => events.Add("added " + item.Name);
            ItemSingleton.ItemChanged updated = item => events.Add("updated " + item.Name);
            ItemSingleton.ItemChanged removed = item => events.Add("removed " + item.Name);
            ItemSingleton.Instance.ItemAdded += added;
            ItemSingleton.Instance.ItemUpdated += updated;
            ItemSingleton.Instance.ItemRemoved += removed;

            agent.Session(8);
            ItemSingleton.Instance.ItemAdded -= added;
            ItemSingleton.Instance.ItemUpdated -= updated;
            ItemSingleton.Instance.ItemRemoved -= removed;
            // Updates and the addition come in document order, with the new item in the old item's
            // place, and the removal comes after all of them.
            Assert.Equal(new[] { "updated Trend Rider", "updated Mean Reverter", "updated Breakout", "added Scalper Pro", "updated Swing Trial", "removed Scalper" }, events);
        }

        [Fact]
        public void SessionWithoutDocumentPromptsTheError()
        {
            string[] prompt = null;
            // Captures caption, content and advanced content; prompt stays null if the event never
            // fires.
            Scheduler.UserPromptError handler = (caption, content, advancedContent) => prompt = new[] { caption, content, advancedContent };
            Program.manager.scheduler.OnUserPromptError += handler;
            // The fixture provides no folder 404, so the session is expected to fail and report it
            // through the prompt event.
            agent.Session(404);
            Program.manager.scheduler.OnUserPromptError -= handler;

            Assert.Equal("Unable to refresh the subscriptions", prompt[0]);
            Assert.Contains("404", prompt[1]);
            Assert.Contains("Exception", prompt[2]);
        }

        [Fact]
        public void PlatformLinesRaiseTheirEventsAndSkipUnknownOnes()
        {
            List<string> lines = new List<string>();
            ApplicationSingleton platform = ApplicationSingleton.Instance;
            ApplicationSingleton.ValueChanged session = id => lines.Add("session " + id);
            ApplicationSingleton.ValueChanged feed = status => lines.Add("feed " + status);
            DelegateUtils.NoParameter dashboard = () => lines.Add("dashboard");
            DelegateUtils.StringParameter notAllowed = name => lines.Add("trial-env " + name);
            DelegateUtils.StringParameter ending = name => lines.Add("trial-ending " + name);
            platform.SessionChanged += session;
            platform.FeedStatusChanged += feed;
            platform.OnShowDashboard += dashboard;
            platform.OnShowFreeTrialsEnvNotAllowWarning += notAllowed;
            platform.OnShowFreeTrialEndingWarning += ending;
            // Hidden first, so it is the dashboard line that makes it visible again.
            agent.Ui(() => { agent.UI.DashboardDialog.Show(false); return true; });

            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, agent.port);
                using (StreamWriter writer = new StreamWriter(client.GetStream()))
                    writer.Write("session 0\nfeed 1\nbogus\ndashboard\ntrial-env Nowhere\ntrial-ending Nothing\n");
            }
            // Polls for up to ten seconds until all five events have been recorded.
            bool all = SpinWait.SpinUntil(() => lines.Count == 5, 10000);
            platform.SessionChanged -= session;
            platform.FeedStatusChanged -= feed;
            platform.OnShowDashboard -= dashboard;
            platform.OnShowFreeTrialsEnvNotAllowWarning -= notAllowed;
            platform.OnShowFreeTrialEndingWarning -= ending;

            Assert.True(all);
            Assert.Equal(new[] { "session 0", "feed 1", "dashboard", "trial-env Nowhere", "trial-ending Nothing" }, lines);
            Assert.Equal(0, platform.getSessionID());
            Assert.Equal(1, platform.getFeedStatus());
            Assert.True(agent.Until(() => agent.UI.DashboardDialog.Visible));
        }

        [Fact]
        public void WorkspaceButtonStartsElisWithTheSampleWorkspace()
        {
            agent.Session(7);
            string elis = Path.Combine(agent.server, "elis.sh");
            // The script writes its first argument to a temporary file and then renames it, so the
            // .out file only appears once its content is complete.
            File.WriteAllText(elis, "#!/bin/sh\necho \"$1\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.out\"\n");
            // chmod makes the script executable, which requires a Unix-like system with sh and
            // chmod.
            Process.Start("chmod", "+x " + elis).WaitForExit();
            ServicesLoader.ElisPath = elis;

            agent.Until(() => agent.UI.DashboardDialog.list.Items.ContainsKey("Breakout"));
            agent.Ui(() =>
            {
                agent.UI.DashboardDialog.Show(true);
                agent.UI.DashboardDialog.list.Items["Breakout"].Selected = true;
                agent.UI.DashboardDialog.workspaceButton.PerformClick();
                return true;
            });
            // Set back after the click, so later tests see the usual value.
            ServicesLoader.ElisPath = "ELIS";

            Assert.True(SpinWait.SpinUntil(() => File.Exists(elis + ".out"), 10000));
            // The argument must be the path of sample.wsp in folder 301 of the current packages
            // folder.
            Assert.Equal(Path.Combine(ServicesLoader.PackagesFolder, "301", "sample.wsp"), File.ReadAllText(elis + ".out").Trim());
        }
    }
}

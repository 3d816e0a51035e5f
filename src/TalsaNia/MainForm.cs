/*
 * Keeps a hidden tray form that connects application, item, scheduler and downloader events to the
 * agent UI dialogs. Most events arrive off the UI thread, so handlers post their work through
 * BeginInvoke, and the posted methods build Info rows from Strategy versions and push them into
 * dashboard, versions, download and trial dialogs. Versions reported as downloading or downloaded
 * are collected per item in a dictionary guarded by a static lock. When the downloader signals
 * completion, that batch becomes rows in the download dialog and is then cleared. MainForm_Load
 * attaches every handler, so nothing reaches the dialogs before the form loads.
 */
using com.quadaro.commons;
using Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using QuadaRoAgentCommon.datacontracts.enumerations;
using QuadaRoAgentCommon.datacontracts.interactions;
using QuadaRoAgentCommon.datacontracts.subscriptions;
using TelraRo;
using QuadaRoAgentServer;
using QuadaRoAgentServer.applications;
using QuadaRoAgentServer.packageProcess;
using QuadaRoAgentServer.subscriptions;
using QuadaRoAgentServer.utils;
using QuadaRoAgentUI;
using QuadaRoAgentUI.Interactions;
using QuadaRoCommonLibrary;
using QuadaRoNetworkLibrary;
using Util;
using Status = QuadaRoAgentUI.Interactions.Status;

namespace TalsaNia
{
    public partial class MainForm : Form
    {
        #region Nested Classes
        /// <summary>
        /// Collects, for one item, the distinct versions seen during the current download batch,
        /// keyed by version name.
        /// </summary>
        protected class RecentItemInformation
        {
            public Dictionary<string, Strategy> Versions
            {
                get { return versions; }
            }

            public Item Item { get; set; }

            /// <summary>
            /// Adding a version is idempotent by name: the first Strategy stored under a name is
            /// kept and later ones with the same name are ignored, so Add never throws for a
            /// repeated name. For example, passing two versions named "v2" keeps the first object
            /// only.
            /// </summary>
            public void UpdateVersion(Strategy version)
            {
                Strategy target = null;
                Versions.TryGetValue(version.Name, out target);
                if (target == null)
                {
                    Versions.Add(version.Name, version);
                }
            }

            /// <summary>
            /// Backing store for Versions; the only code shown adding to it is UpdateVersion.
            /// </summary>
            protected Dictionary<string, Strategy> versions = new Dictionary<string, Strategy>();
        }
        #endregion

        #region Interfaces Implemented
        #endregion

        #region Public
        public delegate void UpdateWorkspaceButtonAsync(string itemName);

        public MainForm()
        {
            InitializeComponent();
        }
        #endregion

        #region Protected Members
        /// <summary>
        /// These delegate types give BeginInvoke a concrete signature, so methods taking arguments
        /// can be posted to the UI thread with those arguments.
        /// </summary>
        protected delegate void DelayShowDelegate(bool show);
        protected delegate void DelayShowDialog(string caption, string content, string advancedContent);
        protected delegate void MarkAsActiveDelegate(Info itemInfo);
        protected delegate void MarkItemAsExpiringExpired(Info itemInfo);

        /// <summary>
        /// Written on whatever thread raises the feed status event and read later by
        /// UpdateFeedStatus on the UI thread.
        /// </summary>
        public EFeedStatus FeedStatus
        {
            get;
            set;
        }

        public event UpdateWorkspaceButtonAsync OnUpdateWorkspaceButton;

        /// <summary>
        /// Created only when the EnableLog setting is on, so it stays null otherwise.
        /// </summary>
        protected LogForm logForm;

        public AutoResetEvent autoLoadCompletedEvent;
        protected EventWaitHandle completedLoad;

        /// <summary>
        /// Owns every dialog this form drives: dashboard, versions, download, trial expiration,
        /// connecting and work-offline.
        /// </summary>
        protected AgentUI agentUI = new AgentUI();
        /// <summary>
        /// Download batch keyed by item name: UpdateVersionStatus fills it and
        /// _agentUI_OnDownloadsCompleted drains it. Both sides touch it only while holding locker.
        /// </summary>
        private Dictionary<string, RecentItemInformation> _recentlyDownloaded = new Dictionary<string, RecentItemInformation>();

        /// <summary>
        /// Static, so one lock is shared by every MainForm instance. It serialises the event thread
        /// that records downloads against the UI thread that reads and clears them.
        /// </summary>
        private static object locker = new object();
        #endregion


        #region Private Members
        /// <summary>
        /// Returns null for an unknown name instead of throwing.
        /// </summary>
        private RecentItemInformation getRecentItemInformation(string itemName)
        {
            RecentItemInformation value = null;
            _recentlyDownloaded.TryGetValue(itemName, out value);
            return value;
        }
        /// <summary>
        /// Dictionary.Add throws ArgumentException for a name already present, so the only caller,
        /// GetRecentlyDownloaded, checks first.
        /// </summary>
        private void AddRecentItemInformation(RecentItemInformation recentInfo)
        {
            _recentlyDownloaded.Add(recentInfo.Item.Name, recentInfo);
        }
        /// <summary>
        /// Returns a copy of the values so the caller can iterate after the dictionary is cleared.
        /// </summary>
        private List<RecentItemInformation> getAllRecentInformation()
        {
            return new List<RecentItemInformation>(_recentlyDownloaded.Values);
        }
        private void clearAllRecentInformation()
        {
            _recentlyDownloaded.Clear();
        }

        /// <summary>
        /// Returns the recent download of a given item
        /// </summary>
        /// <param name="item">Item to load from recent downloaded items</param>
        /// <returns>Recent Item Information</returns>
        protected RecentItemInformation GetRecentlyDownloaded(Item item)
        {
            // Get-or-create by item name. The lookup and the add are two separate steps, so
            // callers hold locker around this method.
            RecentItemInformation value = getRecentItemInformation(item.Name);
            if (value == null)
            {
                value = new RecentItemInformation() { Item = item };
                AddRecentItemInformation(value);
            }

            return value;
        }

        /// <summary>
        /// Close raises FormClosing, which can block while it waits for external processes.
        /// Failures are only logged.
        /// </summary>
        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Error closing application using tray icon", ex);
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The flag is set first, before anything else happens during shutdown.
            ApplicationSingleton.closing = true;
            agentUI.DashboardDialog.Show(false);

            // Just clean up as much as possible
            QuadaRoNetworkLibrary.GeneralUtils.CollectGarbage();

            // Blocks the UI thread with no timeout until the processes exit.
            WaitForELISToExit();
        }

        public void WaitForELISToExit()
        {
            // GetProcessesByName returns an empty array when nothing matches, so the loops then do
            // nothing. Processes named ELIS are awaited first, then those named ELISD.
            Process[] elisProcesses = Process.GetProcessesByName("ELIS");
            foreach (Process p in elisProcesses)
            {
                p.WaitForExit();
            }

            elisProcesses = Process.GetProcessesByName("ELISD");
            foreach (Process p in elisProcesses)
            {
                p.WaitForExit();
            }
        }

        public void ShowAgentUI()
        {
            agentUI.DashboardDialog.Show(true);
        }

        /// <summary>
        /// Hides the form so it lives only as a tray icon, then attaches every application, item,
        /// downloader and scheduler handler. It finishes with all dialogs hidden except the
        /// work-offline dialog.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            ShowIcon = false;
            ShowInTaskbar = false;
            Hide();

            ApplicationSingleton.Instance.SessionChanged += agentApplication_SessionChanged;
            ApplicationSingleton.Instance.FeedStatusChanged += agentApplication_FeedStatusChanged;
            ApplicationSingleton.Instance.OnShowDashboard += Instance_OnShowDashboard;
            ApplicationSingleton.Instance.OnShowFreeTrialsEnvNotAllowWarning += Instance_OnShowFreeTrialsEnvNotAllowWarning;
            ApplicationSingleton.Instance.OnShowFreeTrialEndingWarning += Instance_OnShowFreeTrialEndingWarning;

            // The trace listener forwards log text and status updates back into this form.
            // Installing it on GeneralUtils makes it the sink for that library's messages.
            LogTraceListener listener = new LogTraceListener();
            listener.LogDispatcher += listener_LogDispatcher;
            listener.StatusInfoDispatcher += listener_StatusInfoDispatcher;
            listener.MainForm = this;
            QuadaRoNetworkLibrary.GeneralUtils.Listener = listener;

            // The same setting controls both the creation of the log window and the visibility of
            // its tray menu item.
            if (TelraRo.Properties.Settings.Default.EnableLog)
            {
                logForm = new LogForm();
                logForm.Show();
                launchLogWindowToolStripMenuItem.Visible = true;
            }

            agentUI.InitStatusWindow();
            agentUI.OnRefreshSubscriptions += agentUI_OnRefreshSubscriptions;
            // Completion comes from the PackageDownloader singleton; the handler posts the real
            // work to the UI thread.
            PackageDownloader.Instance.OnDownloadCompleted += agentUI_OnDownloadsCompleted;
            agentUI.OnItemClicked += agentUI_OnItemClicked;
            agentUI.OnWorkspaceClicked += agentUI_OnWorkspaceClicked;

            agentUI.OnUpdateWorkspaceButton += UpdateViewWorkspaceButtonAsync;

            hookItemandVersionNotifications();

            Program.manager.scheduler.OnUserPromptError += scheduler_OnUserPromptError;
            Program.manager.scheduler.OnDownload += scheduler_OnDownloadComplete;
            Program.manager.scheduler.OnSubscriptionReceived += scheduler_OnSubscriptionReceived;
            // Dialogs are hidden first, and the work-offline dialog stays up until feed or session
            // events change it.
            agentUI.HideDialogs();

            agentUI.ShowWorkOfflineDialog(true);
        }

        private void hookItemandVersionNotifications()
        {
            // Added and updated items share one handler, which re-posts the status of every
            // version of the item.
            ItemSingleton.Instance.ItemAdded += Session_ItemChanged;
            ItemSingleton.Instance.ItemUpdated += Session_ItemChanged;
            ItemSingleton.Instance.ItemRemoved += Session_ItemRemoved;
            ItemSingleton.Instance.VersionUpdated += Session_ItemVersionUpdated;
            ItemSingleton.Instance.VersionStatusUpdated += Instance_VersionStatusUpdated;
        }

        private void Instance_VersionStatusUpdated(Strategy version, VersionStatus status)
        {
            UpdateVersionStatus(version, status);
        }

        private void Instance_OnShowDashboard()
        {
            // Raised off the UI thread, so the dashboard is posted through BeginInvoke.
            this.BeginInvoke(new DelegateUtils.NoParameter(ShowAgentUI));
        }

        /// <summary>
        /// Null or empty item names are ignored. The true argument marks the simulator case and
        /// ends up in the row's tagData.
        /// </summary>
        public void Instance_OnShowFreeTrialsEnvNotAllowWarning(string itemName)
        {
            if (!string.IsNullOrEmpty(itemName))
                this.BeginInvoke(new ShowTrialExpirationDialogDelegate(ShowTrialExpirationDialog), itemName, true);
        }

        /// <summary>
        /// Same path as the previous handler, but passes false, which is stored as the row's
        /// tagData.
        /// </summary>
        void Instance_OnShowFreeTrialEndingWarning(string itemName)
        {
            if (!string.IsNullOrEmpty(itemName))
                this.BeginInvoke(new ShowTrialExpirationDialogDelegate(ShowTrialExpirationDialog), itemName, false);
        }

        /// <summary>
        /// Returns the last entry in the item's version list, or null when the item is unknown or
        /// has no versions. It also returns null when the lookup throws, after logging the error.
        /// </summary>
        private Strategy getVersion(string itemName)
        {
            Strategy value = null;
            try
            {
                Item item = ItemSingleton.Instance.getItemByName(itemName);
                if (item != null && item.Versions.Count > 0)
                    value = item.Versions[item.Versions.Count - 1];                
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(string.Format("Error finding the version, itemName: {0}.", itemName), ex);
            }
            return value;
        }

        private delegate void ShowTrialExpirationDialogDelegate(string itemName, bool isSimulator);
        /// <summary>
        /// Runs on the UI thread and adds one row for the item's latest version to the trial
        /// expiration dialog. The dashboard and that dialog are shown only when the row was added.
        /// </summary>
        private void ShowTrialExpirationDialog(string itemName, bool isSimulator)
        {
            bool itemAdded = false;
            try
            {
                Strategy version = getVersion(itemName);
                if (version == null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Unable to find the strategy: {0}", itemName);
                    // An unknown strategy returns before anything is shown.
                    return;
                }

                Info info = new Info();
                info.name = itemName;
                info.status = Status.active;
                info.hasWorkspace = false;
                info.ID = version.StrategyID;
                info.association = AssociationType.Access;
                info.trialFinalization = version.TrialFinalization;
                info.tagData = isSimulator;
                // Uses the first build as MinBuild, or an empty string when the version has no
                // builds.
                info.MinBuild = version.Builds.Count > 0 ? version.Builds[0] : string.Empty;
                agentUI.TrialExpirationDialog.Add(info);
                
                itemAdded = true;
            }
            catch (ArgumentException ex)
            {
                // An ArgumentException from Add still counts as added, so the dialogs are shown
                // anyway. Any other exception leaves them hidden.
                itemAdded = true;
                Log4NetHelper.LogInstance.Warn("Exception thrown while adding elements to the trial expiration window", ex);
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Exception thrown while showing the trial expiration window", ex);
            }

            if (itemAdded)
            {
                agentUI.DashboardDialog.Show(true);
                agentUI.TrialExpirationDialog.Show(true);
            }            
        }

        private void objRepository_OnActivateServer()
        {
            ShowAgentUI();
        }

        /// <summary>
        /// Posts hiding of the connecting dialog first, then the welcome check. Both run later on
        /// the UI thread in that order.
        /// </summary>
        private void scheduler_OnSubscriptionReceived()
        {
            //Marking this line as OK, since we are showing this status window
            //would be nice to check is that operation is being done
            BeginInvoke(new DelayShowDelegate(showConnectingDialog), false /*OK*/);

            analyzeWelcome();
        }

        /// <summary>
        /// Passes true when the item list is null or empty, which makes showWelcome show the
        /// no-subscriptions message.
        /// </summary>
        private void analyzeWelcome()
        {
            List<Item> currentItems = ItemSingleton.Instance.getCurrentItems();
            BeginInvoke(new DelayShowDelegate(showWelcome), currentItems == null || currentItems.Count == 0);
        }

        /// <summary>
        /// Allow to show and hide the welcome panel
        /// Will ignore the hidding in the case that the we reach here
        /// and the user is facing the connecting dialog of the 
        /// feedStatus = 0. This will only happens when showing
        /// the dialog in the case that there are no items to show
        /// </summary>
        /// <param name="show"></param>
        private void showWelcome(bool show)
        {
            // With true, a "No subscriptions found" message is shown instead of the welcome
            // dialog. Only false reaches ShowWelcomeDialog, and that call hides it.
            if (show)
            {
                agentUI.ShowDialog("No subscriptions found", string.Empty, string.Empty);
                return;
            }
            agentUI.ShowWelcomeDialog(show);
        }

        /// <summary>
        /// Hiding touches only the connecting dialog. Showing it first hides the work-offline
        /// dialog so the two are never up together from this path.
        /// </summary>
        private void showConnectingDialog(bool show)
        {
            if (!show)
            {
                agentUI.ShowConnectingDialog(false);
                return;
            }

            agentUI.ShowWorkOfflineDialog(false);
            agentUI.ShowConnectingDialog(true);
        }

        private void scheduler_OnDownloadComplete()
        {
            analyzeWelcome();
        }

        private void agentUI_OnWorkspaceClicked(object tag)
        {
            // The tag is cast directly, so a non-Strategy tag throws InvalidCastException. A null
            // tag opens nothing.
            Strategy targetVersion = (Strategy)tag;

            if (targetVersion != null)
            {
                PackageDownloader.OpenSampleWorkspace(targetVersion);
            }
        }

        /// <summary>
        /// Copies ID, Content, DisplayTime and Label from the subscription status into a
        /// StatusObject for the UI.
        /// </summary>
        private StatusObject getStatusObjectOfReasonStatus(QuadaRoAgentCommon.datacontracts.subscriptions.Status rstatus)
        {
            return new StatusObject()
            {
                ID = rstatus.ID,
                Content = rstatus.Content,
                DisplayTime = rstatus.DisplayTime,
                Label = rstatus.Label
            };
        }

        private StatusObject lookupStatus(int statusID)
        {
            QuadaRoAgentCommon.datacontracts.subscriptions.Status rstatus = ItemSingleton.Instance.getStatusByID(statusID);
            return getStatusObjectOfReasonStatus(rstatus);
        }

        /// <summary>
        /// Rebuilds the versions dialog from scratch with one row per version of the clicked item,
        /// then shows it. Any exception, including a bad tag cast, is logged and the dialog is left
        /// as it was.
        /// </summary>
        private void agentUI_OnItemClicked(object tag)
        {
            try
            {
                Item item = (Item)tag;
                IUIDialog versionsDialog = agentUI.VersionsDialog;
                versionsDialog.Clear();
                foreach (Strategy version in item.Versions)
                {
                    Info tempInfo = new Info();
                    // Rows here are named by the decorated number, not the item name.
                    tempInfo.name = version.DecoratedNumber;
                    tempInfo.status = Status.active;
                    tempInfo.tagData = version;
                    tempInfo.expiration = version.Expiration;
                    // False whenever there is no active session, because HasWorkspace checks the
                    // session ID first.
                    tempInfo.hasWorkspace = HasWorkspace(version);
                    tempInfo.targetForWorkspace = version;
                    tempInfo.ID = version.StrategyID;
                    tempInfo.association = version.Association;
                    tempInfo.trialFinalization = version.TrialFinalization;
                    tempInfo.MinBuild = version.Builds.Count > 0 ? version.Builds[0] : string.Empty;
                    // Per the comment below, StatusID values of 0 and 1 are treated as blank. A
                    // non-blank status whose label contains "Expired" or "AboutToExpire" sets the
                    // row's status; any other label keeps it active.
                    if (version.StatusID > 1)
                    {
                        //Is not the blank status ID
                        StatusObject aStatus = lookupStatus(version.StatusID);

                        if (aStatus != null)
                        {
                            if (aStatus.Label.Contains("Expired"))
                            {

                                // Expired rows never offer a workspace, even when one exists.
                                tempInfo.status = Status.expired;
                                tempInfo.hasWorkspace = false;
                                versionsDialog.Add(tempInfo);

                            }
                            else if (aStatus.Label.Contains("AboutToExpire"))
                            {

                                tempInfo.status = Status.aboutToExpire;
                                versionsDialog.Add(tempInfo);
                            }
                            else
                            {
                                versionsDialog.Add(tempInfo);
                            }
                        }
                    }
                    else
                    {
                        // For the blank status IDs, an Update value is shown as processing and
                        // every other value as active.
                        if (version.StatusValue == VersionStatus.Update)
                        {
                            tempInfo.status = Status.processing;
                        }
                        else
                        {
                            tempInfo.status = Status.active;
                        }
                        versionsDialog.Add(tempInfo);
                    }
                }

                // Shown even when the item has no versions and the dialog is empty.
                versionsDialog.Show(true);
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Exception thrown while clicking on item in dashboard", ex);
            }
        }

        /// <summary>
        /// Raised by the downloader off the UI thread. BeginInvoke can throw, for example before
        /// the window handle exists, and that is logged.
        /// </summary>
        private void agentUI_OnDownloadsCompleted()
        {
            Log4NetHelper.LogInstance.Debug("download completed");

            try
            {
                this.BeginInvoke(new DelegateUtils.NoParameter(_agentUI_OnDownloadsCompleted));
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error("Error dowloadd completed.", ex);
            }
        }

        /// <summary>
        /// Runs on the UI thread, rebuilds the download dialog from the batch collected since the
        /// last completion, shows it when the batch is non-empty, and empties the batch.
        /// </summary>
        private void _agentUI_OnDownloadsCompleted()
        {
            try
            {
                // Pauses the UI thread for 500 ms before taking the lock and reading the batch.
                Thread.Sleep(500);

                // Download statuses are recorded under the same lock, so none is lost to the clear.
                lock (locker)
                {
                    IUIDialog downloadDialog = agentUI.DownloadDialog;

                    Log4NetHelper.LogInstance.Debug("download completed - > clearing the download dialog");
                    downloadDialog.Clear();

                    List<RecentItemInformation> info = getAllRecentInformation();
                    Log4NetHelper.LogInstance.DebugFormat("download completed - > we have {0} items to analyze", info.Count);
                    foreach (RecentItemInformation recentInfo in info)
                    {
                        Log4NetHelper.LogInstance.DebugFormat("Analizing item {0} to the recently added", recentInfo.Item.Name);
                        string itemName = recentInfo.Item.Name;

                        // One row per batch version applies only when the item has several
                        // versions and the batch saw a different number of them. Otherwise a
                        // single row named after the item uses its last version. For example, 3
                        // versions with 1 seen gives one row for that version; 3 versions with all
                        // 3 seen, or an item with 1 version, gives one item row.
                        if (recentInfo.Item.Versions.Count > 1 && recentInfo.Item.Versions.Count != recentInfo.Versions.Values.Count)
                        {
                            foreach (Strategy version in recentInfo.Versions.Values)
                            {
                                Info tempInfo = new Info();
                                // In this branch rows are named by version name; in the single-row
                                // path below they are named by item name.
                                tempInfo.name = version.Name;
                                tempInfo.status = Status.active;
                                tempInfo.tagData = version;
                                tempInfo.expiration = version.Expiration;
                                tempInfo.hasWorkspace = HasWorkspace(version);
                                tempInfo.targetForWorkspace = version;
                                tempInfo.trialFinalization = version.TrialFinalization;
                                tempInfo.association = version.Association;
                                tempInfo.MinBuild = version.Builds.Count > 0 ? version.Builds[0] : string.Empty;
                                downloadDialog.Add(tempInfo);
                                Log4NetHelper.LogInstance.DebugFormat("item {0} added to the dialog", recentInfo.Item.Name);
                            }
                            continue;
                        }

                        Info itemInfo = new Info();
                        // Throws for an item with no versions, which the outer catch logs,
                        // abandoning the rest of the rebuild.
                        Strategy targetVersion = recentInfo.Item.Versions[recentInfo.Item.Versions.Count - 1];
                        itemInfo.name = itemName;
                        itemInfo.status = Status.active;
                        itemInfo.tagData = targetVersion;
                        itemInfo.expiration = targetVersion.Expiration;
                        itemInfo.hasWorkspace = HasWorkspace(targetVersion);
                        itemInfo.targetForWorkspace = targetVersion;
                        itemInfo.association = targetVersion.Association;
                        itemInfo.trialFinalization = targetVersion.TrialFinalization;
                        itemInfo.MinBuild = targetVersion.Builds.Count > 0 ? targetVersion.Builds[0] : string.Empty;
                        Log4NetHelper.LogInstance.DebugFormat("item {0} added to the dialog", recentInfo.Item.Name);
                        downloadDialog.Add(itemInfo);
                    }

                    Log4NetHelper.LogInstance.DebugFormat("recents count {0} ", info.Count);
                    // The dashboard and download dialog are brought up only when at least one item
                    // was in the batch.
                    if (info.Count > 0)
                    {
                        agentUI.DashboardDialog.Show(true);
                        agentUI.DownloadDialog.Show(true);
                    }
                    // Clearing inside the same lock as the copy means no version recorded between
                    // the read and the clear can be dropped.
                    clearAllRecentInformation();
                }
            }
            catch (Exception ex)
            {
                Log4NetHelper.LogInstance.Error(ex.Message, ex);
            }
        }

        private void notifyIconTray_BalloonTipClicked(object sender, EventArgs e)
        {
            logForm.Show();
        }

        /// <summary>
        /// Does nothing when the log window was not created.
        /// </summary>
        private void listener_LogDispatcher(string text, TraceEventType eventType)
        {
            if (logForm != null)
            {
                logForm.Add(text, eventType);
            }
        }

        //Should be always on the UI thread
        private void scheduler_OnUserPromptError(string caption, string content, string advancedContent)
        {
            // Posts ShowDialog with its three strings so it runs on the UI thread.
            BeginInvoke(new DelayShowDialog(agentUI.ShowDialog), caption, content, advancedContent);
        }

        private void agentUI_OnRefreshSubscriptions()
        {
            // Scheduler.Execute is posted, so a refresh runs on the UI thread after the current
            // message.
            BeginInvoke(new DelegateUtils.NoParameter(Program.manager.scheduler.Execute));
        }

        private void launchDashboardToolStripMenuItem_Click(object sender, EventArgs e)
        {
            agentUI.DashboardDialog.Show(true);
        }

        /// <summary>
        /// Session IDs of zero or less are only logged. A positive ID posts a full dashboard
        /// rebuild, and also posts the connecting dialog when the feed status is Up. The raising
        /// thread then sleeps 100 ms before enabling the status-dialog prompt.
        /// </summary>
        private void agentApplication_SessionChanged(int newID)
        {
            Log4NetHelper.LogInstance.InfoFormat("Session has changed: {0}", newID);
            if (newID > 0)
            {
                BeginInvoke(new DelegateUtils.NoParameter(UpdateItems));
                if (ApplicationSingleton.Instance.getFeedStatus() == (int)EFeedStatus.Up)
                {
                    BeginInvoke(new DelayShowDelegate(showConnectingDialog), true);
                }

                //just wait for a while to show the dialogs and provide time to the download thread to
                //show the image
                Thread.Sleep(100);
                agentUI.PromptUserWithStatusDialog = true;
            }
        }

        private void agentApplication_FeedStatusChanged(int newStatus)
        {
            // The integer is cast straight to EFeedStatus before being stored.
            FeedStatus = (EFeedStatus)newStatus;
            BeginInvoke(new DelegateUtils.NoParameter(UpdateFeedStatus));
        }

        private void Session_ItemChanged(Item item)
        {
            updateItem(item);
        }

        /// <summary>
        /// Each version is re-posted with its own StatusValue, so one item change can post several
        /// dashboard updates.
        /// </summary>
        private void updateItem(Item item)
        {
            foreach (Strategy version in item.Versions)
            {
                UpdateVersionStatus(version, version.StatusValue);
            }
        }

        private void Session_ItemRemoved(Item item)
        {
            // Only the first version is used, and only to reach its item; the remove path ignores
            // the status. An item that is null or has no versions is ignored.
            if (item != null && item.Versions.Count > 0)
                UpdateVersionStatus(item.Versions[0], VersionStatus.Active, true);
        }

        private void Session_ItemVersionUpdated(Item item, Strategy version)
        {
        }

        protected void UpdateVersionStatus(Strategy version, VersionStatus status)
        {
            UpdateVersionStatus(version, status, false);
        }

        /// <summary>
        /// Resets the dashboard and re-adds every version of every current item. With no items, the
        /// no-subscriptions message appears only if a subscription has already been received.
        /// </summary>
        protected void UpdateItems()
        {
            agentUI.Reset();

            List<Item> items = ItemSingleton.Instance.getCurrentItems();
            if (items.Count > 0)
            {
                foreach (Item item in items)
                {

                    foreach (Strategy targetVersion in item.Versions)
                    {
                        UpdateVersionStatus(targetVersion, targetVersion.StatusValue, false);
                    }
                }
            }
            else if (ItemSingleton.Instance.SubscriptionReceived())
            {
                agentUI.ShowDialog("No subscriptions found", string.Empty, string.Empty);
            }            
        }

        protected void UpdateFeedStatus()
        {
            // Any status other than Up counts as offline.
            bool goOffline = FeedStatus != EFeedStatus.Up;

            // Posted again even though this method itself already runs through BeginInvoke.
            BeginInvoke(new DelayShowDelegate(agentUI.ShowWorkOfflineDialog), goOffline);
        }

        /// <summary>
        /// Returns false with a null targetVersion when there is no session or the item has no
        /// versions. Otherwise targetVersion is the item's last version and the result comes from
        /// the Strategy overload.
        /// </summary>
        protected bool HasWorkspace(Item item, out Strategy targetVersion)
        {
            bool hasWS = false;
            targetVersion = null;

            if (ApplicationSingleton.Instance.getSessionID() > 0 && item.Versions.Count > 0)
            {
                targetVersion = item.Versions[item.Versions.Count - 1];

                hasWS = HasWorkspace(targetVersion);
            }

            return hasWS;
        }

        protected bool HasWorkspace(Strategy targetVersion)
        {
            bool hasWS = false;

            // A session ID above zero is required before PackageDownloader is asked about the
            // workspace.
            if (ApplicationSingleton.Instance.getSessionID() > 0)
            {
                hasWS = PackageDownloader.HasWorkspace( targetVersion );
            }

            return hasWS;
        }


        /// <summary>
        /// Central dashboard update. With remove set, it posts RemoveItem by item name and stops.
        /// Otherwise it builds one item-level Info for the status and posts it as active, expiring
        /// or expired. Downloading and downloaded versions are also recorded in the download batch.
        /// </summary>
        protected void UpdateVersionStatus(Strategy version, VersionStatus status, bool remove)
        {
            Log4NetHelper.LogInstance.DebugFormat("version: {0}, decorated name: {1}, status: {2}",
                version.Name, version.DecoratedNumber, status);
            if (remove)
            {
                if (version.Item != null)
                {
                    BeginInvoke(new DelegateUtils.StringParameter(agentUI.RemoveItem), version.Item.Name);
                    Log4NetHelper.LogInstance.DebugFormat("Dashboard Item Status, Removed: {0}", version.Item.Name);
                }
                else
                {
                    Log4NetHelper.LogInstance.ErrorFormat("Item for the version {0} is null", version.Name);
                }
                return;
            }

            Info info = null;
            Strategy workspaceVersion = null;
            bool okToPromote = false;
            // Statuses with no case here leave info null, so nothing is posted for them.
            switch (status)
            {
                case VersionStatus.Pending:
                    Log4NetHelper.LogInstance.DebugFormat("Dashboard Item Status, Pending: {0}", version.Item.Name);

                    info = new Info()
                    {
                        name = version.Item.Name,
                        status = Status.pending,
                        tagData = version.Item,
                        hasWorkspace = false,
                        targetForWorkspace = workspaceVersion,
                        count = version.Item.Versions.Count,
                        association = version.Association,
                        trialFinalization = version.TrialFinalization,
                        MinBuild = version.Builds.Count > 0 ? version.Builds[0] : string.Empty
                    };

                    // okToPromote stays false only in the Extended case, which is the one case
                    // that may later consult the status label.
                    okToPromote = true;
                    break;
                case VersionStatus.Downloaded:
                case VersionStatus.Downloading:
                    Log4NetHelper.LogInstance.DebugFormat("Dashboard Item Status, Downloading: {0}", version.Item.Name);
                    // Called only to fill workspaceVersion; the returned flag is discarded, so
                    // hasWorkspace keeps its default in this row.
                    HasWorkspace(version.Item, out workspaceVersion); //the version here can be null
                    info = new Info()
                    {
                        name = version.Item.Name,
                        status = Status.pending,
                        tagData = version.Item,
                        targetForWorkspace = workspaceVersion,
                        association = version.Association,
                        trialFinalization = version.TrialFinalization,
                        MinBuild = version.Builds.Count > 0 ? version.Builds[0] : string.Empty
                    };

                    if (status == VersionStatus.Downloaded || status == VersionStatus.Downloading)
                    {
                        // Recorded under the same lock the completion handler drains with.
                        // Repeated names within a batch are kept once by UpdateVersion.
                        lock (locker)
                        {
                            RecentItemInformation recentInfo = GetRecentlyDownloaded(version.Item);
                            recentInfo.UpdateVersion(version);
                        }
                    }
                    okToPromote = true;
                    break;
                case VersionStatus.Extended:
                    Log4NetHelper.LogInstance.DebugFormat("Dashboard Item Status, Extended: {0}", version.Item.Name);
                    // Extended rows start as expired and may become aboutToExpire below, depending
                    // on the status label.
                    info = new Info()
                    {
                        name = version.Item.Name,
                        status = Status.expired,
                        tagData = version.Item,
                        hasWorkspace = HasWorkspace(version.Item, out workspaceVersion),
                        targetForWorkspace = workspaceVersion,
                        count = version.Item.Versions.Count,
                        association = version.Association,
                        trialFinalization = version.TrialFinalization,
                        MinBuild = version.Builds.Count > 0 ? version.Builds[0] : string.Empty
                    };
                    break;
                case VersionStatus.Active:
                case VersionStatus.Update:
                    Log4NetHelper.LogInstance.DebugFormat("Dashboard Item Status, Active: {0}", version.Item.Name);
                    // Active and Update share this case and both show the item as active with
                    // workspace details.
                    info = new Info()
                    {
                        name = version.Item.Name,
                        status = Status.active,
                        tagData = version.Item,
                        hasWorkspace = HasWorkspace(version.Item, out workspaceVersion),
                        targetForWorkspace = workspaceVersion,
                        count = version.Item.Versions.Count,
                        association = version.Association,
                        trialFinalization = version.TrialFinalization,
                        MinBuild = version.Builds.Count > 0 ? version.Builds[0] : string.Empty
                    };
                    okToPromote = true;
                    break;
            }

                if (info != null)
                {
                    Log4NetHelper.LogInstance.DebugFormat("Dashboard Item Status, item status is not null");
                    // Any row that will be posted also hides a visible connecting dialog.
                    if (agentUI.IsConnectingDialogVisible())
                    {
                        BeginInvoke(new DelayShowDelegate(agentUI.ShowConnectingDialog), false);
                    }

                    Delegate delegateActivate = new MarkAsActiveDelegate(agentUI.MarkItemAsActive);
                    // Only a version with StatusValue past Pending whose status leaves okToPromote
                    // false (Extended here) consults the status label. Pending, Downloading,
                    // Downloaded, Active and Update always post MarkItemAsActive.
                    if (version.StatusValue > VersionStatus.Pending && !okToPromote)
                    {
                        StatusObject aStatus = lookupStatus(version.StatusID);

                        // A label containing neither word leaves MarkItemAsActive in place and the
                        // status unchanged. For example, an Extended version whose label contains
                        // "AboutToExpire" is posted to MarkItemAsExpiring with status
                        // aboutToExpire.
                        if (aStatus.Label.Contains("Expired"))
                        {
                            delegateActivate = new MarkItemAsExpiringExpired(agentUI.MarkItemAsExpired);
                            info.status = Status.expired;
                        }
                        else  if (aStatus.Label.Contains("AboutToExpire"))
                        {
                            delegateActivate = new MarkItemAsExpiringExpired(agentUI.MarkItemAsExpiring);
                            info.status = Status.aboutToExpire;
                        }
                        
                    }
                    if (delegateActivate != null)
                    {
                        // The chosen mark method is posted to the UI thread with the Info as its
                        // only argument.
                        BeginInvoke(delegateActivate, info);
                      }
                }
        }

        /// <summary>
        /// This menu item is visible only when logForm was created in MainForm_Load.
        /// </summary>
        private void launchLogWindowToolStripMenuItem_Click(object sender, EventArgs e)
        {
            logForm.Show();
        }

        private void notifyIconTray_DoubleClick(object sender, EventArgs e)
        {
            // Double-clicking the tray icon opens the dashboard, the same as the Launch Dashboard
            // menu item.
            agentUI.DashboardDialog.Show(true);
        }

        /// <summary>
        /// Maps Ready, Busy and Error to a cursor, a status-bar mode and status-bar visibility. Any
        /// other type leaves the mode idle and does not change visibility. The text and status
        /// details are then pushed to the status bar in every case.
        /// </summary>
        private void listener_StatusInfoDispatcher(string text, TraceEventType eventType, StatusInformation statusInfo)
        {
            AgentUI.StatusBarInfoType modeStatus = AgentUI.StatusBarInfoType.idle;
            switch (statusInfo.Type)
            {
                case StatusInformation.StatusInformationType.Ready:
                    Cursor = Cursors.Default;
                    modeStatus = AgentUI.StatusBarInfoType.idle;
                    agentUI.ShowStatusBar(false);
                    break;
                case StatusInformation.StatusInformationType.Busy:
                    Cursor = Cursors.WaitCursor;
                    modeStatus = AgentUI.StatusBarInfoType.busy;
                    agentUI.ShowStatusBar(true);
                    break;
                case StatusInformation.StatusInformationType.Error:
                    Cursor = Cursors.Default;
                    modeStatus = AgentUI.StatusBarInfoType.error;
                    agentUI.ShowStatusBar(true);
                    break;
            }

            // Message comes from the trace text; hint, details and error come from the
            // StatusInformation.
            AgentUI.StatusBarInfo info = new AgentUI.StatusBarInfo();
            info.hint = statusInfo.Hint;
            info.message = text;
            info.details = statusInfo.Content;
            info.error = statusInfo.Error;

            agentUI.StatusBarUpdate(modeStatus, info);
        }
        #endregion


        #region Abstract Members
        #endregion


        #region Events

        public void UpdateViewWorkspaceButtonAsync(string itemName)
        {
        }
        #endregion

        /// <summary>
        /// Disposes the designer container, which owns the context menus and tray icon, before the
        /// base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Container that owns the components created with it in InitializeComponent, so Dispose
        /// releases them together.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ContextMenuStrip contextMenuShowNotifications;
        private System.Windows.Forms.ToolStripMenuItem showNotificationsDialogToolStripMenuItem;
        private System.Windows.Forms.ContextMenuStrip contextMenuStripTray;
        private System.Windows.Forms.ToolStripMenuItem launchDashboardToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem launchLogWindowToolStripMenuItem;
        private System.Windows.Forms.NotifyIcon notifyIconTray;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;

        /// <summary>
        /// Builds two context menus and the tray icon. The form itself is zero-sized, borderless,
        /// minimized and hidden from the taskbar, so the tray icon is its only visible presence.
        /// Load and FormClosing handlers are attached here.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            contextMenuShowNotifications = new System.Windows.Forms.ContextMenuStrip(components);
            showNotificationsDialogToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            contextMenuStripTray = new System.Windows.Forms.ContextMenuStrip(components);
            launchLogWindowToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            launchDashboardToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            notifyIconTray = new System.Windows.Forms.NotifyIcon(components);
            contextMenuShowNotifications.SuspendLayout();
            contextMenuStripTray.SuspendLayout();
            SuspendLayout();
            // 
            // contextMenuShowNotifications
            // 
            contextMenuShowNotifications.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { showNotificationsDialogToolStripMenuItem });
            contextMenuShowNotifications.Name = "contextMenuShowNotifications";
            contextMenuShowNotifications.Size = new System.Drawing.Size(212, 26);
            // 
            // showNotificationsDialogToolStripMenuItem
            // 
            showNotificationsDialogToolStripMenuItem.Name = "showNotificationsDialogToolStripMenuItem";
            showNotificationsDialogToolStripMenuItem.Size = new System.Drawing.Size(211, 22);
            showNotificationsDialogToolStripMenuItem.Text = "Show Notifications Dialog";
            // 
            // contextMenuStripTray
            // 
            contextMenuStripTray.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { launchLogWindowToolStripMenuItem, launchDashboardToolStripMenuItem, exitToolStripMenuItem });
            contextMenuStripTray.Name = "contextMenuStripTray";
            contextMenuStripTray.Size = new System.Drawing.Size(184, 70);
            // 
            // launchLogWindowToolStripMenuItem
            // 
            launchLogWindowToolStripMenuItem.Name = "launchLogWindowToolStripMenuItem";
            launchLogWindowToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            launchLogWindowToolStripMenuItem.Text = "Launch Log Window";
            launchLogWindowToolStripMenuItem.Visible = false;
            launchLogWindowToolStripMenuItem.Click += launchLogWindowToolStripMenuItem_Click;
            // 
            // launchDashboardToolStripMenuItem
            // 
            launchDashboardToolStripMenuItem.Name = "launchDashboardToolStripMenuItem";
            launchDashboardToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            launchDashboardToolStripMenuItem.Text = "Launch Dashboard";
            launchDashboardToolStripMenuItem.Click += launchDashboardToolStripMenuItem_Click;
            // 
            // exitToolStripMenuItem
            // 
            exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            exitToolStripMenuItem.Size = new System.Drawing.Size(183, 22);
            exitToolStripMenuItem.Text = "Exit";
            exitToolStripMenuItem.Click += exitToolStripMenuItem_Click;
            // 
            // notifyIconTray
            // 
            notifyIconTray.ContextMenuStrip = contextMenuStripTray;
            notifyIconTray.Icon = (System.Drawing.Icon)resources.GetObject("notifyIconTray.Icon");
            notifyIconTray.Text = "Strategy Network Services";
            notifyIconTray.Visible = true;
            notifyIconTray.BalloonTipClicked += notifyIconTray_BalloonTipClicked;
            notifyIconTray.DoubleClick += notifyIconTray_DoubleClick;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(0, 0);
            ContextMenuStrip = contextMenuShowNotifications;
            ControlBox = false;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Name = "MainForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            Text = "Strategy Network Services";
            WindowState = System.Windows.Forms.FormWindowState.Minimized;
            Load += MainForm_Load;
            FormClosing += MainForm_FormClosing;
            contextMenuShowNotifications.ResumeLayout(false);
            contextMenuStripTray.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion
    }
}

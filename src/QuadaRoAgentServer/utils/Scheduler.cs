/*
 * Runs a refresh pass on a new background thread each time Execute is called, including whenever
 * the platform sets a positive session. A pass downloads the session's subscriptions XML and hands
 * it to ItemSingleton. It then downloads every non-pending version whose package folder is
 * missing, reporting progress through Trace with StatusInformation and through ItemSingleton's
 * events. Locking on the scheduler makes passes run one after another, never together.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Serialization;
using com.quadaro.commons;
using Logging;
using QuadaRoAgentCommon.datacontracts.enumerations;
using QuadaRoAgentCommon.datacontracts.subscriptions;
using QuadaRoAgentServer.applications;
using QuadaRoAgentServer.packageProcess;
using QuadaRoAgentServer.subscriptions;
using Util;

namespace QuadaRoAgentServer.utils
{
    /// <summary>
    /// Refreshes the session's subscriptions and downloads the packages that are missing, one
    /// pass at a time on a worker thread.
    /// </summary>
    public class Scheduler
    {
        public delegate void UserPromptError(string caption, string content, string advancedContent);

        public event UserPromptError OnUserPromptError;
        public event DelegateUtils.NoParameter OnSubscriptionReceived;
        public event DelegateUtils.NoParameter OnDownload;

        /// <summary>
        /// The thread started last; joining it waits only for the most recent pass.
        /// </summary>
        internal Thread worker;

        public Scheduler()
        {
            ApplicationSingleton.Instance.SessionChanged += session =>
            {
                // A session of zero or less triggers no pass.
                if (session > 0)
                    Execute();
            };
        }

        public void Execute()
        {
            worker = new Thread(() =>
            {
                lock (this)
                    Pass();
            }) { IsBackground = true };
            worker.Start();
        }

        private void Pass()
        {
            // Read again here, because the session may have changed between Execute and this
            // thread taking the lock.
            int session = ApplicationSingleton.Instance.getSessionID();
            if (session <= 0)
            {
                Log4NetHelper.LogInstance.Info("No session: the subscriptions are not refreshed");
                return;
            }

            bool downloaded = false;
            // Tracks the current stage, so the error that is shown names which step failed.
            string caption = "Unable to refresh the subscriptions";
            try
            {
                string url = ServicesLoader.ServerUrl + session + "/subscriptions.xml";
                Trace.TraceInformation("Refreshing subscriptions", new StatusInformation { Type = StatusInformation.StatusInformationType.Busy, Hint = url });
                using (WebClient client = new WebClient())
                using (Stream stream = client.OpenRead(url))
                    ItemSingleton.Instance.Update((Subscriptions)new XmlSerializer(typeof(Subscriptions)).Deserialize(stream));
                // Raised once the document is stored, before any download starts.
                OnSubscriptionReceived?.Invoke();

                caption = "Unable to download a package";
                foreach (Strategy version in ItemSingleton.Instance.getCurrentItems().SelectMany(item => item.Versions))
                {
                    // Checked before each download, so shutdown need not wait for the remaining
                    // packages.
                    if (ApplicationSingleton.closing)
                        break;
                    // Versions are skipped by their folder's presence, so a pass after a failure
                    // continues with the ones still missing.
                    if (version.StatusValue == VersionStatus.Pending || PackageDownloader.IsDownloaded(version))
                        continue;

                    Trace.TraceInformation("Downloading " + version.Name, new StatusInformation { Type = StatusInformation.StatusInformationType.Busy });
                    ItemSingleton.Instance.UpdateVersionStatus(version, VersionStatus.Downloading);
                    PackageDownloader.Instance.Download(version);
                    downloaded = true;
                    ItemSingleton.Instance.UpdateVersionStatus(version, VersionStatus.Downloaded);
                    ItemSingleton.Instance.UpdateItem(version.Item);
                }
                Trace.TraceInformation("Subscriptions are up to date", new StatusInformation { Type = StatusInformation.StatusInformationType.Ready });
            }
            catch (Exception ex)
            {
                // One failure ends the whole pass; versions not yet reached wait for the next
                // pass.
                Trace.TraceError(caption, new StatusInformation { Type = StatusInformation.StatusInformationType.Error, Content = ex.Message, Error = ex }, ex);
                OnUserPromptError?.Invoke(caption, ex.Message, ex.ToString());
            }

            // Downloads that finished before a failure still raise the completion events.
            if (downloaded)
            {
                PackageDownloader.Instance.DownloadsCompleted();
                OnDownload?.Invoke();
            }
        }
    }
}

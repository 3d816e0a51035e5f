/*
 * Fetches a version's zip from ServerUrl + packages/{StrategyID}.zip into a temp file and unpacks
 * it into that version's folder under PackagesFolder. A version counts as downloaded as soon as
 * its folder exists. Its sample workspace is the first *.wsp file there, which OpenSampleWorkspace
 * hands to the program at ElisPath.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using QuadaRoAgentCommon.datacontracts.subscriptions;
using Util;

namespace QuadaRoAgentServer.packageProcess
{
    /// <summary>
    /// Downloads a version's package from the server into PackagesFolder/{StrategyID}/, where a
    /// file ending .wsp is its sample workspace.
    /// </summary>
    public class PackageDownloader
    {
        public static readonly PackageDownloader Instance = new PackageDownloader();

        public event DelegateUtils.NoParameter OnDownloadCompleted;

        public static string PackageFolder(Strategy version)
        {
            return Path.Combine(ServicesLoader.PackagesFolder, version.StrategyID.ToString());
        }

        public static bool IsDownloaded(Strategy version)
        {
            return Directory.Exists(PackageFolder(version));
        }

        public void Download(Strategy version)
        {
            string package = Path.GetTempFileName();
            using (WebClient client = new WebClient())
                client.DownloadFile(ServicesLoader.ServerUrl + "packages/" + version.StrategyID + ".zip", package);
            ZipFile.ExtractToDirectory(package, PackageFolder(version));
            File.Delete(package);
        }

        /// <summary>
        /// Called by Scheduler once, at the end of a pass that downloaded anything.
        /// </summary>
        public void DownloadsCompleted()
        {
            OnDownloadCompleted?.Invoke();
        }

        private static string SampleWorkspace(Strategy version)
        {
            return IsDownloaded(version) ? Directory.GetFiles(PackageFolder(version), "*.wsp").FirstOrDefault() : null;
        }

        public static bool HasWorkspace(Strategy version)
        {
            return SampleWorkspace(version) != null;
        }

        public static void OpenSampleWorkspace(Strategy version)
        {
            // The path is quoted so that spaces survive as one argument; with no workspace,
            // GetFullPath throws, so check HasWorkspace first.
            Process.Start(ServicesLoader.ElisPath, "\"" + Path.GetFullPath(SampleWorkspace(version)) + "\"");
        }
    }
}

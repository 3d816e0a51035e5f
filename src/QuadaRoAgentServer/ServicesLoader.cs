/*
 * Copies the agent's settings into static fields that the downloader and scheduler build URLs and
 * paths from, then opens the platform channel on the configured port. Init must run before any
 * refresh or download.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using QuadaRoAgentServer.applications;

namespace QuadaRoAgentServer
{
    /// <summary>
    /// Reads the agent's settings and starts and stops its services.
    /// </summary>
    public static class ServicesLoader
    {
        public static string ServerUrl;
        public static string PackagesFolder;
        public static string ElisPath;

        public static void Init()
        {
            Init(ConfigurationManager.AppSettings);
        }

        internal static void Init(NameValueCollection settings)
        {
            ServerUrl = settings["ServerUrl"];
            // The setting is taken relative to the program's folder; Path.Combine returns it
            // unchanged if it is already absolute.
            PackagesFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings["PackagesFolder"]);
            ElisPath = settings["ElisPath"];
            // int.Parse throws on a missing or non-numeric AgentPort, after the three fields are
            // already set.
            ApplicationSingleton.Instance.Start(int.Parse(settings["AgentPort"]));
        }

        public static void CloseAll()
        {
            ApplicationSingleton.Instance.Stop();
        }
    }
}

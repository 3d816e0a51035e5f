using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using QuadaRoAgentCommon.commonutils;
using QuadaRoAgentServer;
using QuadaRoAgentServer.applications;
using QuadaRoAgentUI;
using TalsaNia;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace TelraRo.Tests
{
    /// <summary>
    /// The agent as Program.Main joins it: its services on a free loopback port, reading a copy of
    /// stubs/server through a file: URL, the operations manager, and MainForm on a UI thread.
    /// </summary>
    public class Agent : IDisposable
    {
        public readonly string server = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly int port;
        public MainForm form;

        public Agent()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            string stubs = Path.Combine(root, "stubs", "server");
            foreach (string file in Directory.GetFiles(stubs, "*", SearchOption.AllDirectories))
            {
                string copy = server + file.Substring(stubs.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }

            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            CommonUtils.configureLog4Net("log4net_server.config");
            ServicesLoader.Init(new NameValueCollection
            {
                { "AgentPort", port.ToString() },
                { "ServerUrl", new Uri(server).AbsoluteUri + "/" },
                { "PackagesFolder", Path.Combine(server, "installed") },
                { "ElisPath", "ELIS" }
            });
            Program.manager = new OperationsManager();

            ManualResetEvent loaded = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                form = new MainForm();
                form.Load += delegate { loaded.Set(); };
                Application.Run(form);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            loaded.WaitOne();
        }

        public AgentUI UI
        {
            get { return Field<AgentUI>(form, "agentUI"); }
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Runs on the UI thread, after what is already queued there.
        /// </summary>
        public T Ui<T>(Func<T> action)
        {
            return (T)form.Invoke(action);
        }

        /// <summary>
        /// Whether the condition, checked on the UI thread, turns true within ten seconds.
        /// </summary>
        public bool Until(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !Ui(condition); i++)
                Thread.Sleep(100);
            return Ui(condition);
        }

        /// <summary>
        /// The platform sets the session; returns when the pass that this starts is done.
        /// </summary>
        public void Session(int session)
        {
            ApplicationSingleton.Instance.Dispatch("session " + session);
            Program.manager.scheduler.worker.Join();
        }

        public void Dispose()
        {
            ServicesLoader.CloseAll();
            Directory.Delete(server, true);
        }
    }

    /// <summary>
    /// Exit closes the agent's one MainForm, so its test runs last.
    /// </summary>
    public class ExitLast : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase
        {
            return testCases.OrderBy(test => test.TestMethod.Method.Name.StartsWith("Exit"));
        }
    }
}

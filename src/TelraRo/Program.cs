using System;
using System.Windows.Forms;
using System.Threading;

using log4net;

using com.quadaro.commons;

using QuadaRoAgentCommon.commonutils;

using QuadaRoNetworkLibrary;


using QuadaRoAgentServer;

using TalsaNia;


namespace TelraRo
{
    static class Program
    {
        internal static OperationsManager manager;
        private static MainForm mainForm;

        private static Mutex mutexSingleton;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool createNew;
            // Initially owned named mutex; createNew is false when another running copy already
            // holds it. The static field keeps it referenced for the life of the process.
            mutexSingleton = new Mutex(true, "AgentForms", out createNew);

            if (createNew == false)
            {
                // A second copy exits silently, before logging or any window is set up.
                return;
            }

            // Logging is configured first so that a failure in the service init below can be
            // logged.
            CommonUtils.configureLog4Net("log4net_server.config");

            // Handle when this app closes
            Application.ApplicationExit += OnApplicationExit;

            // Both calls must come before any window is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            ILog log = Log4NetHelper.getLogInstance(typeof(CommonUtils));


            try
            {
                //init services 
                ServicesLoader.Init();
            }
            catch (Exception e)
            {
                //since this is the main thread,
                //you can't propagate the exception from the init call above to the constructor without updating the 
                //whole chain.  too much trouble just to stop the startup of the whole app
                //so log the issue for now

                if (log != null)
                {
                    log.Fatal(e.Message, e);
                }
            }

            // Startup continues even when service init failed.
            manager = new OperationsManager();

            //initialize message filter
            MessageFilter.Register();

            mainForm = new MainForm();
            Application.Run(mainForm);
        }

        //cleanup the service provider
        private static void OnApplicationExit(object sender, EventArgs e)
        {
            try
            {
                ServicesLoader.CloseAll();
            }
            catch (Exception)
            {
            }
        }
    }
}

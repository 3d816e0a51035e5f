using System;
using System.Diagnostics;

namespace QuadaRoNetworkLibrary
{
    public static class GeneralUtils
    {
        private static TraceListener listener;

        /// <summary>
        /// The listener that gets the agent's Trace events; setting it replaces the previous one.
        /// </summary>
        public static TraceListener Listener
        {
            get { return listener; }
            set
            {
                if (listener != null)
                    Trace.Listeners.Remove(listener);
                listener = value;
                Trace.Listeners.Add(value);
            }
        }

        public static void CollectGarbage()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}

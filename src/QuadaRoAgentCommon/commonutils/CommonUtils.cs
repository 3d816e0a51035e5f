using System;
using System.IO;
using log4net.Config;

namespace QuadaRoAgentCommon.commonutils
{
    public static class CommonUtils
    {
        /// <summary>
        /// Configures log4net from the named file in the program's folder.
        /// </summary>
        public static void configureLog4Net(string fileName)
        {
            XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName)));
        }
    }
}

/*
 * One shared named logger, plus per-type loggers that log4net's LogManager creates on request.
 */
using System;
using log4net;

namespace com.quadaro.commons
{
    public static class Log4NetHelper
    {
        public static readonly ILog LogInstance = LogManager.GetLogger("TelraRo");

        public static ILog getLogInstance(Type type)
        {
            return LogManager.GetLogger(type);
        }
    }
}

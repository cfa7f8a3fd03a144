/*
 * Exposes one shared logger under a fixed name, plus per-type loggers from LogManager.
 */
using System;
using log4net;

namespace com.quadaro.commons
{
    public static class Log4NetHelper
    {
        public static ILog LogInstance { get; } = LogManager.GetLogger("QuadaRoAgent");

        public static ILog getLogInstance(Type type)
        {
            return LogManager.GetLogger(type);
        }
    }
}

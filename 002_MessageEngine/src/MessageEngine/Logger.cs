using log4net;

namespace MessageEngine
{
    /// <summary>
    /// Writes the engine's LogEvents to log4net (logger "MessageEngine", level DEBUG). Channels
    /// and packagers hold an instance only to hand it on with setLogger.
    /// </summary>
    public class Logger
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Logger).Assembly, "MessageEngine");

        public static void log(LogEvent evt)
        {
            Log.Debug(evt);
        }

        /// <summary>
        /// As log(evt), marked with the terminal id the event belongs to.
        /// </summary>
        public static void log(LogEvent evt, string termId)
        {
            Log.Debug("[" + termId + "] " + evt);
        }
    }
}

using System;

namespace MessageEngine
{
    /// <summary>
    /// an Interface describing LogSources -- source objects that are capable
    /// of logging LogEvents
    /// @see Logger
    /// @see LogEvent
    /// </summary>
     
    public interface LogSource 
    {
        /// <returns>current logger</returns>
        Logger getLogger();
        /// <returns>current realm</returns>
        String getRealm();
        /// <summary>
        /// associate this source with the supplied logger and realm
        /// </summary>
        void setLogger(Logger logger, String realm);
    }
}

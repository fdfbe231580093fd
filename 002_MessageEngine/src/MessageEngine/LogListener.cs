namespace MessageEngine
{
    /// <summary>
    /// LogListeners can be associated to a Logger subclass. They get invoked
    /// sequentially by the Logger class when a client code invokes <i>Log</i>
    /// to produce a LogEvent.
    /// </summary>
    public interface LogListener
    {
        /// <summary>
        /// perform any operation on the passed LogEvent such as
        /// dumps, File I/O, etc.
        /// <br>
        /// Listeners may invoke ev.consume() to avoid further process
        /// on LogEvent
        /// </summary>
        /// <param name="ev">a LogEvent object</param>
        /// <returns>LogEvent or null of consumed</returns>
        /// <exception cref="IOException"/>
        /// <see cref="LogEvent"/>
        /// <see cref="Logger"/>
        LogEvent log(LogEvent ev);
        /// <summary>
        /// Variant of log(ev) that also receives a terminal id, so a listener can tell apart events
        /// from different terminals.
        /// </summary>
        LogEvent log(LogEvent ev, string TermId);
    }
}

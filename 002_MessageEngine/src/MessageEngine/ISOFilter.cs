using System;

namespace MessageEngine
{
    /// <summary>
    /// Filters provides a way to intercept incoming and outgoing messages on a 
    /// FilteredChannel
    /// <br>
    /// Here's an example of an almost useless incoming filter:
    /// <pre>
    ///  
    /// public class OhMyGodFilter implements <a href="ISOFilter.html">ISOFilter</a> {
    ///     PcPosMsg filter (<a href="ISOChannel.html">ISOChannel</a> channel, PcPosMsg m, <a href="LogEvent.html">LogEvent</a> evt) {
    ///         try {           
    ///             if (m.getMTI().Equals("1111"))
    ///                 m.setMTI("1210");       // easy :)
    ///         } catch (ISOException e) {
    ///             throw new <a href="ISORejectException.html">ISORejectException</a>(e.getMessage());
    ///         }
    ///         return m;
    ///     }
    /// }
    ///
    /// </pre>
    /// </summary>
    /// @see <a href="ISOChannel.html">ISOChannel</a>
    /// @see <a href="ISOException.html">ISOException</a>
    /// @see <a href="ISORejectException.html">ISORejectException</a>
    ///  
    /// 
    public interface ISOFilter
    {
        /**
        * called by the FilteredChannel, before an incoming message is delivered
        * to the client code or before a PcPosMsg is sent
        * @param channel the FilteredChannel (use it to get the PackagerAttribute)
        * @param m the PcPosMsg to filter
        * @param evt a LogEvent passed each time Listener get invoked
        * @return a reference to the PcPosMsg (can be the same instance)
        * @throws ISOFilter.VetoException
        * @throws Exception
        * Note: allowed Exceptions are VetoException
        * @see ISOException
        * @see F
        */
	    PcPosMsg filter (ISOChannel channel, PcPosMsg m, LogEvent evt);
    }
}

using System;

namespace MessageEngine
{
    /// <summary>
    /// RawIncomingFilter provides a way to intercept incoming raw messages on a 
    /// FilteredChannel
    /// <br>
    /// Here's an example of an a raw incoming filter:
    /// <pre>
    ///  
    /// public class MyFilter implements <a href="RawIncomingFilter.html">RawIncomingFilter</a> {
    /// PcPosMsg filter (ISOChannel channel, PcPosMsg m, byte[] header, byte[] image, LogEvent evt)
    /// {
    /// // the following lines were added in order to
    /// // intercept and trace messages with incorrect MTI
    /// ISORequest req = null;
    /// if (header != null) {
    /// Logger.log (new LogEvent (this, "error-trace",
    /// ISOUtil.hexString (header) + " " +
    /// ISOUtil.hexString (image)
    /// )
    /// );
    /// req = new ISORequest();
    /// req.setHeader (header);
    /// }
    /// try {
    /// if (m == null)
    /// m = new PcPosMsg();
    /// m.setPackager (channel.getPackager());
    /// m.unpack(image);
    /// m.setSource (req);
    /// evt.addMessage("<unpack type=\"after raw filter\">");
    /// evt.addMessage(m);
    /// evt.addMessage("</unpack>");
    /// } catch (ISOException e) {
    /// Logger.log (evt);
    /// evt.addMessage (e);
    /// if (req != null) {
    /// req.setResponseMTI();
    /// req.set (39, "96");
    /// throw new ISOFilter.VetoException (e.getMessage(), req);
    /// } else
    /// throw new ISOFilter.VetoException (e.getMessage());
    /// } catch (Throwable t) {
    /// Logger.log (evt);
    /// evt.addMessage (t);
    /// if (req != null) {
    /// req.setResponseMTI();
    /// req.set (39, "96");
    /// throw new ISOFilter.VetoException (t.getMessage(), req);
    /// } else
    /// throw new ISOFilter.VetoException (t.getMessage());
    /// }
    /// return m;
    /// }
    /// }
    /// </pre>
    /// </summary>
    /// @see <a href="ISOChannel.html">ISOChannel</a>
    /// @see <a href="ISOException.html">ISOException</a>
    /// @see <a href="ISORejectException.html">ISORejectException</a>
    /// @see <a href="ISOUtil.html">ISOUtil</a>
    ///  
    /// 
	public interface RawIncomingFilter:ISOFilter 
    {
        /// called by the FilteredChannel, before an incoming raw message is delivered
        /// to the client code.
        /// In error situations a deliverable ISO error message is transfered 
        ///
        /// In the case of success
        /// the returned PcPosMsg can be a reference to an HTTPRequest (if success) or
        /// any other PcPosMsg (having Header) if successfuly unpacked and the Header 
        /// will be associated with the packed message received using 
        /// PcPosMsg.getHeader.
        ///
        /// If it returns null image <b>must</b> be already unpacked into broadcast Msg.
        ///
        /// In error situations (i.e. decoding errors, filter exception, etc.).
        /// the returned PcPosMsg can be a reference to an ISO error message that will be processed
        /// by the specific Channel layer. 
        /// This way the PcPosMsg object can already contain a valid HTTPResponse.
        ///
        /// The header of an incoming message can be accessed using the <I>ISOMsg.getHeader</I>
        /// method of the returned PcPosMsg in the "post-unpack" phase in listeners.
        ///
        /// Here is our implementation of an ISO raw incoming filter
        ///
        /// <pre>
        /// PcPosMsg filter (ISOChannel channel, PcPosMsg m, byte[] header, byte[] image, LogEvent evt)
        /// {
        /// // the following lines was added in order to
        /// // intercept and trace messages with incorrect MTI
        /// ISORequest req = null;
        /// if (header != null) { // in error case
        /// Logger.log (new LogEvent (this, "error-trace",
        /// ISOUtil.hexString (header) + " " + // header in error case contains stripped message
        /// ISOUtil.hexString (image)
        /// )
        /// );
        /// req = new ISORequest();
        /// req.setHeader (header);
        /// }
        /// try {
        /// if (m == null)
        /// m = new PcPosMsg();
        /// m.setPackager (channel.getPackager());
        /// m.unpack(image);
        /// m.setSource (req);
        /// evt.addMessage("<unpack type=\"after raw filter\">");
        /// evt.addMessage(m);
        /// evt.addMessage("</unpack>");
        /// } catch (ISOException e) {
        /// Logger.log (evt);
        /// evt.addMessage (e);
        /// if (req != null) { // get's an http error message 500 (Internal server error)
        /// req.setResponseMTI();
        /// req.set (39, "96");
        /// throw new ISOFilter.VetoException (e.getMessage(), req);
        /// } else
        /// throw new ISOFilter.VetoException (e.getMessage());
        /// } catch (Throwable t) {
        /// Logger.log (evt);
        /// evt.addMessage (t);
        /// if (req != null) {
        /// req.setResponseMTI();
        /// req.set (39, "96");
        /// throw new ISOFilter.VetoException (t.getMessage(), req);
        /// } else
        /// throw new ISOFilter.VetoException (t.getMessage());
        /// }
        /// return m;
        /// }
        /// </pre>
        ///
        /// @param channel the FilteredChannel (use it to get the PackagerAttribute)
        /// @param m the PcPosMsg to filter
        /// @param header the raw header
        /// @param image the raw image
        /// @param evt a LogEvent passed each time Listener get invoked
        /// @return a reference to the PcPosMsg (can be the same instance)
        /// @throws ISOFilter.VetoException
        /// @throws Exception
        /// @see ISOException
        /// @see Exception
        /// @since 1.7
        /// Note: allowed Exceptions are ISOFilter.VetoException
        PcPosMsg filter(ISOChannel channel, PcPosMsg m, byte[] header, byte[] image, LogEvent evt);
    }
}

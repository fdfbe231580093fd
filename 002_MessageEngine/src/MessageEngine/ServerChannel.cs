using System;
using System.Linq;
using System.Net.Sockets;

namespace MessageEngine
{
    /// <summary>
    /// ServerChannel are Channel used by an ISOServer daemons to let them
    /// accept connections from a number of remote ISOSources.
    /// <br>
    /// Concrete implementation of ServerChannel must provide a
    /// default constructor, per example:
    /// <pre>
    /// public TCPServerChannel() {
    /// // Ok - do nothing  (this is what qi known as POJO in J2EE)
    /// }
    /// public TCPServerChannel(String host,
    ///     int port, ISOPackager packager) throws IOException {
    /// super(host, port);
    /// setPackager(packager);
    /// }
    /// </pre>
    ///
    /// @see ISOChannel
    /// @see BaseChannel
    /// </summary>
    /// @see ISOChannel
    /// @see BaseChannel
    ///  
    /// 
    public interface ServerChannel:ISOChannel,ISOSource 
    {
        /// <param name="s">an instance of java.net.Socket</param>
        /// <exception cref="IOException"/>
        void accept(Socket s);
    }
}

using System;
using System.Net.Sockets;

namespace MessageEngine
{
    /// <summary>
    /// To be implemented by TLSChannel and/or LoggeableClientSSLsocketFactory
    /// </summary>
    public interface ISOClientSocketFactory
    {
         
        /// <summary>
        /// Creates a client (do not confuse with a SSLSocket initiating handshake)
        /// </summary>
        /// <param name="host">remote hostname</param>
        /// <param name="port">remote port</param>
        Socket createSocket(String host, int port);
    }
}

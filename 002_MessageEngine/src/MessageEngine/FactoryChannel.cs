using System.Net.Sockets;

namespace MessageEngine
{
    /// <summary>
    /// Lets a channel obtain its sockets from a supplied factory instead of opening them itself.
    /// </summary>
    public interface FactoryChannel
    {
        /**
          * sets an optional ISOClientSocketFactory
          * @param sfac - specialized SocketFactory (examples: tls, loggeable, etc)
          */
        void setSocketFactory(ISOClientSocketFactory sfac);
    }
}

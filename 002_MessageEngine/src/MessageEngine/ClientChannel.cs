using System;

namespace MessageEngine
{
    /// <summary>
	/// ClientChannel are used in the client side to communicate with a server.
	/// E.g.: Bridge, SCIOChannel, Console
	/// </summary>
	public interface ClientChannel:ISOChannel,ISOSource 
    {
		/// <param name="host">to connect to</param>
		/// <param name="port">to connect to</param>
		/// <exception cref="IOException"/>
		void setHost(String host, int port);
		/// <returns>host name</returns>
		String getHost();
		/// <returns>remote port</returns>
		int getPort();
	}
}

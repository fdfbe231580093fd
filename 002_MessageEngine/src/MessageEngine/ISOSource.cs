using System;

namespace MessageEngine
{
    /// <summary>
	/// Description of ISO Speaking Entities -- that is, entities capable
	/// of deliverin/receiving ISO message Within the framework, such as:
	/// ISOMUX, ISORequestListener, ISOChannel and ISOServer.
	/// @see ISOMUX
	/// @see ISORequestListener
	/// @see ISOChannel
	/// @see ISOServer
	/// </summary>
	public interface ISOSource 
    {
		/// <param name="m"> message to send</param>
		/// <exception cref="IOException"/>
		void send(PcPosMsg m);
		/// <returns> true if source is currently connected</returns>
		bool isConnected();
        /// <summary>
        /// String identifier for this source, separate from the channel name that ISOChannel
        /// exposes through getName.
        /// </summary>
        String GetID();
	}
}

using System;

namespace MessageEngine
{
    /// <summary>
    /// Description of ISOChannel implemenations
    /// <br>
    /// Concrete ISOChannel are defined on top of a particular ISO transport like
    /// TCP/IP (Client, Server, ...), SNA/LU0 (LU06Client, LU06Server) or HTTP
    /// </summary>
	public interface ISOChannel:ISOSource 
    {
        /**
     * @param SwitchID ID of the new element
     * @return newly created ChannelID
     * @since 1.6
     * @see FSDMsg 
     * @see FSDMsgTest 
     */
        int GetChannelID(int SwitchID);

        /// <param name="p"> packager to be associated with this channel</param>
        void setPackager(ISOPackager p);
        /// <summary>
        /// open a connection
        /// </summary>
        /// throws an LoggeableIOException
        /// <returns>true on success</returns>
        bool connect();
        /// <summary>
        /// close a connection
        /// </summary>
        /// throws an LoggeableIOException
        void disconnect();
        /// <summary>
        /// restart a connection
        /// </summary>
        void reconnect();
        /// <summary>
        /// Check on the status of the connection
        /// </summary>
        /// <returns>true if still connected</returns>
        bool isConnected();
        /// <summary>
        /// Receive an message
        /// </summary>
        /// <returns>a PcPosMsg object representing the result</returns>
        PcPosMsg receive();
        /// <summary>
        /// Send an message
        /// </summary>
        void send(PcPosMsg m);
        /// <summary>
        /// send an message
        /// </summary>
        /// <param name="m">message</param>
        /// <returns>true on succefull Send</returns>
        PcPosMsg readysend(PcPosMsg m);
        /// <summary>
        /// set for the the Channel 
        /// </summary>
        /// <param name="b">usable : true/false</param>
        void setUsable(Boolean b);
        /// <summary>
        /// set the Channel Name
        /// </summary>
        /// <param name="name"> Channel Name </param>
        void setName(String name);
	    /// <summary>
	    /// Returns the name given by setName.
	    /// </summary>
	    String getName();
        /// <summary>
        /// Returns the packager given by setPackager, which packs outgoing and unpacks incoming
        /// messages on this channel.
        /// </summary>
        ISOPackager getPackager();
        /// <summary>
        /// Returns object, so callers cast the copy back to ISOChannel. One implementation of this
        /// member also satisfies any object-returning Clone the class inherits.
        /// </summary>
        object Clone();
        string getDefaultTme();
    }
}

using System;

namespace MessageEngine
{
    /// <summary>
    /// Supplies an interface to the ISOHeader, usually used by
    /// ISOChannel's and ISOMsg implementation.
    /// <br><br>
    /// For an ISOM header, the concrete implementation will
    /// be one of the subclasses of StaticSubFieldPackager.
    /// @see BaseChannel#getDynamicHeader
    /// @see StaticSubFieldPackager#getISOHeader
    /// </summary>
	public interface ISOHeader:ICloneable 
    {
        /// <summary>
        /// @return packed header
        /// </summary>
        byte[] pack();
        /// <summary>
        /// @return consumed bytes
        /// </summary>
        int unpack(Byte[] b);
        /// <summary>
        /// recipient of the message
        /// <br>
        /// <b>Warning:</b> this is the destination one supplies
        /// at ISOMsg.setHeader() or in the outgoing filter, NOT
        /// the actual destination that a Channel will use to send
        /// the message.
        /// @param dst
        /// </summary>
        void setDestination(String dst);
        /// <returns>the destination header</returns>
        String getDestination();
        /// <param name="src">message's sender</param>
        void setSource(String src);
        /// <returns>the source header</returns>
        String getSource();
        /// <returns>the header Length</returns>
        int getLength();
        /// <summary>
        /// replace destination with source
        /// </summary>
        void swapDirection();
         
        /// <summary>
        /// Redeclared from ICloneable and returns object, so callers cast the copy back to
        /// ISOHeader. A single implementation serves both this member and ICloneable.Clone.
        /// </summary>
        object Clone();
    }
}

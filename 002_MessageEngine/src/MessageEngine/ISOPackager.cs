using System;
using System.IO;

namespace MessageEngine
{
    public interface ISOPackager:LogSource 
    {
        byte[] pack(ISOComponent m);
        int unpack(ISOComponent m, byte[] b);
        /// <summary>
        /// Stream form of unpack: it reads the message from input instead of a byte array.
        /// </summary>
        void unpack(ISOComponent m, Stream input);

        /// <summary>
        /// Gets the description of a Field
        /// concrete classes should Override this method
        /// </summary>
        /// <returns>the description as a <code>String</code>, ie. "Document number"</returns>
        /// <param name="fldNumber">Field Number (zero based)</param>
        /// <param name="m">the component</param>
        String getFieldDescription(ISOComponent m, int fldNumber);
        ISOFieldPackager[] getFieldPackager();
        /// <summary>
        /// Creates the message type this packager fills.
        /// </summary>
        PcPosMsg createISOMsg();
    }
}

using System.Linq;

namespace MessageEngine
{
    /// <summary>
    /// Byte-array counterpart of Interpreter. Data goes in and comes out as bytes rather than
    /// strings, and getPackedLength sizes the packed output.
    /// </summary>
    public interface BinaryInterpreter
    {

        /**
         * interpret <i>nBins</i> bytes from b starting at offset 
         * @param rawData 
         * @param bytes array to hold the results
         * @param offset starting offset
         * @return offset + nBins
         */
        void interpret(byte[] data, byte[] b, int offset);

        /**
         * unpack 'Length' 'binaries' from b starting at 'offset'
         * @param rawData
         * @param offset into b
         * @param Length how long is this string rep
         * @return byte[]
         */
        byte[] uninterpret(byte[] rawData, int offset, int Length);

        /**
         * @param Length # of binary 'Finals'
         * @return packed Length
         */
        int getPackedLength(int nBytes);
    }
}

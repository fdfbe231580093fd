namespace MessageEngine
{
    /// <summary>
     /// known subclasses are AsciiInterpreter or BcdInterpreter
     /// </summary>
    public interface Interpreter 
    {
        /// <summary>
        /// Writes the packed form of data into b starting at offset. b needs room there for
        /// getPackedLength of the data.
        /// </summary>
        void interpret(string data, byte[] b, int offset);
        /// <param name="rawData">raw unpacked data (useful for HEXInterpreter)</param>
        /// <param name="offset">offset inside the compressed output</param>
        /// <param name="Length">Description</param>
        string uninterpret(byte[] rawData, int offset, int Length);
        int getPackedLength(int nDataUnits);
    }
}

namespace MessageEngine
{
    /// <summary>
    /// encodes Field length
    /// </summary>
    public interface Prefixer
    {
        /// <summary>
        /// Writes Length into b, which needs getPackedLength() bytes.
        /// </summary>
        void encodeLength(int Length, byte[] b);
        int decodeLength(byte[] b, int offset);
        int getPackedLength();
    }
}

using System.Text;

namespace MessageEngine.ISOFields
{
    /// <summary>
    /// ASCII field of up to len characters after a one-byte BCD character count.
    /// </summary>
    public class IFB_LLCHAR : ISOFieldPackager
    {
        public IFB_LLCHAR(int len, string description)
            : base(len, description)
        {
            // IFB_LLLCHAR overwrites this with 3 after this constructor runs.
            prefixDigits = 2;
        }

        public override byte[] pack(ISOComponent c)
        {
            // Characters outside ASCII become '?', so the count is one byte per character.
            byte[] data = Encoding.ASCII.GetBytes((string)c.getValue());
            return withPrefix(data.Length, data);
        }

        public override int unpack(ISOComponent c, byte[] b, int offset)
        {
            int count = decodeLength(b, offset);
            // Refuses a buffer that holds fewer than count bytes after the prefix.
            if (offset + prefixBytes() + count > b.Length)
                throw new ISOException(getDescription() + ": " + count + " bytes expected");
            c.setValue(Encoding.ASCII.GetString(b, offset + prefixBytes(), count));
            return prefixBytes() + count;
        }

        protected override int getPackedLength(int count)
        {
            return count;
        }
    }
}

namespace MessageEngine.ISOFields
{
    /// <summary>
    /// Numeric field of up to len digits, BCD, after a one-byte BCD digit count. pad puts the
    /// spare nibble of an odd count first; fPadded fills it with F instead of 0 (track 2).
    /// </summary>
    public class IFB_LLNUM : ISOFieldPackager
    {
        private readonly bool pad;
        private readonly bool fPadded;

        public IFB_LLNUM(int len, string description, bool pad)
            : this(len, description, pad, false)
        {
        }

        public IFB_LLNUM(int len, string description, bool pad, bool fPadded)
            : base(len, description)
        {
            this.pad = pad;
            this.fPadded = fPadded;
            prefixDigits = 2;
        }

        public override byte[] pack(ISOComponent c)
        {
            string s = (string)c.getValue();
            return withPrefix(s.Length, ISOUtil.str2bcd(s, pad, (byte)(fPadded ? 0x0F : 0)));
        }

        public override int unpack(ISOComponent c, byte[] b, int offset)
        {
            int count = decodeLength(b, offset);
            c.setValue(ISOUtil.bcd2str(b, offset + prefixBytes(), count, pad));
            return prefixBytes() + getPackedLength(count);
        }

        protected override int getPackedLength(int count)
        {
            return (count + 1) / 2;
        }
    }
}

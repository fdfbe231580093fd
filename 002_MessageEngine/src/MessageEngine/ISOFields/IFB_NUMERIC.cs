namespace MessageEngine.ISOFields
{
    /// <summary>
    /// Fixed-length numeric field, BCD. The value is zero-padded on the left to len digits; for an
    /// odd len the spare nibble is the first one when pad is set, else the last.
    /// </summary>
    public class IFB_NUMERIC : ISOFieldPackager
    {
        private readonly bool pad;

        public IFB_NUMERIC(int len, string description, bool pad)
            : base(len, description)
        {
            this.pad = pad;
        }

        public override byte[] pack(ISOComponent c)
        {
            string s = ISOUtil.zeropad((string)c.getValue(), getLength());
            return ISOUtil.str2bcd(s, pad);
        }

        public override int unpack(ISOComponent c, byte[] b, int offset)
        {
            c.setValue(ISOUtil.bcd2str(b, offset, getLength(), pad));
            return getPackedLength(getLength());
        }

        protected override int getPackedLength(int count)
        {
            return (count + 1) / 2;
        }
    }
}

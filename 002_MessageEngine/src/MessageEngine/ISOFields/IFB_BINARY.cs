using System;

namespace MessageEngine.ISOFields
{
    /// <summary>
    /// Fixed-length binary field of len bytes; shorter values are padded with zero bytes.
    /// </summary>
    public class IFB_BINARY : ISOFieldPackager
    {
        public IFB_BINARY(int len, string description)
            : base(len, description)
        {
        }

        public override ISOComponent createComponent(int fieldNumber)
        {
            return new ISOBinaryField(fieldNumber, null);
        }

        public override byte[] pack(ISOComponent c)
        {
            byte[] v = (byte[])c.getValue();
            // Longer values are refused; 5 bytes into len 8 get 3 trailing zero bytes.
            if (v.Length > getLength())
                throw new ISOException(getDescription() + ": length " + v.Length + " exceeds " + getLength());
            byte[] b = new byte[getLength()];
            Array.Copy(v, b, v.Length);
            return b;
        }

        public override int unpack(ISOComponent c, byte[] b, int offset)
        {
            byte[] v = new byte[getLength()];
            // Always takes len bytes, so padding from pack comes back in the value.
            Array.Copy(b, offset, v, 0, getLength());
            c.setValue(v);
            return getLength();
        }

        protected override int getPackedLength(int count)
        {
            return count;
        }
    }
}

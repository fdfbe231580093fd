using System;
using System.IO;
using System.Linq;

namespace MessageEngine.ISOFields
{
    /// <summary>
    /// The bitmap: eight bytes, followed by eight more when its first bit announces a secondary
    /// bitmap (fields 65 to 128). len is the most bytes it may take.
    /// </summary>
    public class IFB_BITMAP : ISOFieldPackager
    {
        public IFB_BITMAP(int len, string description)
            : base(len, description)
        {
        }

        public override ISOComponent createComponent(int fieldNumber)
        {
            return new ISOBinaryField(fieldNumber, null);
        }

        public override byte[] pack(ISOComponent c)
        {
            // Sent as given; ISOBasePackager sets the first bit itself when it builds 16 bytes.
            byte[] v = (byte[])c.getValue();
            if (v.Length > getLength())
                throw new ISOException(getDescription() + ": " + v.Length + " bytes exceed " + getLength());
            return v;
        }

        public override int unpack(ISOComponent c, byte[] b, int offset)
        {
            // With len 8 a set first bit is ignored and only 8 bytes are read.
            int n = hasSecondary(b[offset]) ? 16 : 8;
            byte[] v = new byte[n];
            Array.Copy(b, offset, v, 0, n);
            c.setValue(v);
            return n;
        }

        public override void unpack(ISOComponent c, Stream input)
        {
            byte[] primary = ISOUtil.readFully(input, 8);
            // Reads 0 bytes when there is no secondary bitmap, so the join below stays the same.
            byte[] secondary = ISOUtil.readFully(input, hasSecondary(primary[0]) ? 8 : 0);
            unpack(c, primary.Concat(secondary).ToArray(), 0);
        }

        protected override int getPackedLength(int count)
        {
            return count;
        }

        private bool hasSecondary(byte first)
        {
            // Both conditions are needed: the bit announces a secondary bitmap, and len must leave
            // room for it.
            return (first & 0x80) != 0 && getLength() > 8;
        }
    }
}

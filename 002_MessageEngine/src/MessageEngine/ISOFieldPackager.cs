using System;
using System.IO;
using System.Linq;

namespace MessageEngine
{
    /// <summary>
    /// Packs and unpacks one field of a message. Variable fields start with their length as BCD:
    /// two digits (one byte) for LL fields, three (two bytes) for LLL; fixed fields have none.
    /// </summary>
    public abstract class ISOFieldPackager
    {
        private readonly int len;
        private readonly string description;

        /// <summary>
        /// Digits of the length prefix: 0 for a fixed field, 2 for LL, 3 for LLL.
        /// </summary>
        protected int prefixDigits;

        protected ISOFieldPackager(int len, string description)
        {
            this.len = len;
            this.description = description;
        }

        public int getLength()
        {
            return len;
        }

        public string getDescription()
        {
            return description;
        }

        public virtual ISOComponent createComponent(int fieldNumber)
        {
            return new ISOField(fieldNumber, null);
        }

        public abstract byte[] pack(ISOComponent c);

        /// <returns>the number of bytes the field took from b</returns>
        public abstract int unpack(ISOComponent c, byte[] b, int offset);

        /// <summary>
        /// Bytes that count units (digits, characters or bytes) of this field take packed.
        /// </summary>
        protected abstract int getPackedLength(int count);

        /// <summary>
        /// Reads the field's bytes (length prefix first) from input and unpacks them.
        /// </summary>
        public virtual void unpack(ISOComponent c, Stream input)
        {
            byte[] prefix = ISOUtil.readFully(input, prefixBytes());
            int count = prefixDigits == 0 ? len : decodeLength(prefix, 0);
            byte[] data = ISOUtil.readFully(input, getPackedLength(count));
            unpack(c, prefix.Concat(data).ToArray(), 0);
        }

        protected int prefixBytes()
        {
            return (prefixDigits + 1) / 2;
        }

        /// <summary>
        /// The length prefix followed by data; a count above the field's length is refused.
        /// </summary>
        protected byte[] withPrefix(int count, byte[] data)
        {
            if (count > len)
                throw new ISOException(description + ": length " + count + " exceeds " + len);
            if (prefixDigits == 0)
                return data;
            return ISOUtil.str2bcd(ISOUtil.zeropad(count.ToString(), prefixDigits), true).Concat(data).ToArray();
        }

        protected int decodeLength(byte[] b, int offset)
        {
            int count = int.Parse(ISOUtil.bcd2str(b, offset, prefixDigits, true));
            if (count > len)
                throw new ISOException(description + ": length " + count + " exceeds " + len);
            return count;
        }
    }
}

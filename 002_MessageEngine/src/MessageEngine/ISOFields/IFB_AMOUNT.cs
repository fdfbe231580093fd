using System.Linq;
using System.Text;

namespace MessageEngine.ISOFields
{
    /// <summary>
    /// Signed amount of len characters: the sign ('C' credit or 'D' debit) as one ASCII byte,
    /// then len - 1 digits in BCD, zero-padded on the left.
    /// </summary>
    public class IFB_AMOUNT : ISOFieldPackager
    {
        private readonly bool pad;

        public IFB_AMOUNT(int len, string description, bool pad)
            : base(len, description)
        {
            this.pad = pad;
        }

        public override byte[] pack(ISOComponent c)
        {
            string s = (string)c.getValue();
            if (s.Length == 0 || (s[0] != 'C' && s[0] != 'D'))
                throw new ISOException(getDescription() + ": amount must start with C or D");
            string digits = ISOUtil.zeropad(s.Substring(1), getLength() - 1);
            return Encoding.ASCII.GetBytes(s.Substring(0, 1)).Concat(ISOUtil.str2bcd(digits, pad)).ToArray();
        }

        public override int unpack(ISOComponent c, byte[] b, int offset)
        {
            c.setValue((char)b[offset] + ISOUtil.bcd2str(b, offset + 1, getLength() - 1, pad));
            return getPackedLength(getLength());
        }

        protected override int getPackedLength(int count)
        {
            return 1 + count / 2;
        }
    }
}

using System.Text;

namespace MessageEngine.ISOFields
{
    /// <summary>
    /// Fixed-length ASCII field. Short values are padded to len: on the left with zeros when pad
    /// is set (terminal ids, codes), else on the right with spaces, which unpacking drops again.
    /// </summary>
    public class IF_CHAR : ISOFieldPackager
    {
        private readonly bool pad;

        public IF_CHAR(int len, string description)
            : this(len, description, false)
        {
        }

        public IF_CHAR(int len, string description, bool pad)
            : base(len, description)
        {
            this.pad = pad;
        }

        public override byte[] pack(ISOComponent c)
        {
            string s = (string)c.getValue();
            if (s.Length > getLength())
                throw new ISOException(getDescription() + ": length " + s.Length + " exceeds " + getLength());
            s = pad ? s.PadLeft(getLength(), '0') : s.PadRight(getLength(), ' ');
            return Encoding.ASCII.GetBytes(s);
        }

        public override int unpack(ISOComponent c, byte[] b, int offset)
        {
            string s = Encoding.ASCII.GetString(b, offset, getLength());
            c.setValue(pad ? s : s.TrimEnd(' '));
            return getLength();
        }

        protected override int getPackedLength(int count)
        {
            return count;
        }
    }
}

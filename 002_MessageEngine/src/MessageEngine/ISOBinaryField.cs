namespace MessageEngine
{
    /// <summary>
    /// A field holding raw bytes (MAC, PIN block, bitmap).
    /// </summary>
    public class ISOBinaryField : ISOComponent
    {
        private readonly int fieldNumber;
        private byte[] value;

        public ISOBinaryField(int n, byte[] v)
        {
            fieldNumber = n;
            // The array is kept as given, not copied; the caller's later changes show in the
            // field.
            value = v;
        }

        public override int getKey()
        {
            return fieldNumber;
        }

        public override object getValue()
        {
            return value;
        }

        public override void setValue(object obj)
        {
            // Anything but a byte[] throws InvalidCastException.
            value = (byte[])obj;
        }
    }
}

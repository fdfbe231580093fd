namespace MessageEngine
{
    /// <summary>
    /// A text field: numeric or character data, as its field packager encodes it.
    /// </summary>
    public class ISOField : ISOComponent
    {
        private readonly int fieldNumber;
        private string value;

        public ISOField(int n, string v)
        {
            fieldNumber = n;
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
            value = (string)obj;
        }
    }
}

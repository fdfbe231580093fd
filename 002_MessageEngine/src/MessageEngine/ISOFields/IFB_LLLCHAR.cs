namespace MessageEngine.ISOFields
{
    /// <summary>
    /// ASCII field of up to len characters after a two-byte BCD count of three digits.
    /// </summary>
    public class IFB_LLLCHAR : IFB_LLCHAR
    {
        public IFB_LLLCHAR(int len, string description)
            : base(len, description)
        {
            prefixDigits = 3;
        }
    }
}

using System;

namespace MessageEngine
{
    /// <summary>
    /// A message that cannot be packed or unpacked by the packager's rules.
    /// </summary>
    public class ISOException : Exception
    {
        public ISOException(string message)
            : base(message)
        {
        }

        public ISOException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}

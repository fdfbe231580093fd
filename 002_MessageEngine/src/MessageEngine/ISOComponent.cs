using System.Collections.Generic;

namespace MessageEngine
{
    /// <summary>
    /// A field (leaf, with a number and a value) or a message (composite, holding fields by
    /// number). Each side overrides the members that make sense for it; the rest refuse.
    /// </summary>
    public abstract class ISOComponent
    {
        public virtual int getKey()
        {
            throw new ISOException("N/A in composite");
        }

        public virtual object getValue()
        {
            throw new ISOException("N/A in composite");
        }

        public virtual void setValue(object value)
        {
            throw new ISOException("N/A in composite");
        }

        public virtual void set(ISOComponent c)
        {
            throw new ISOException("can't add to leaf");
        }

        public virtual IDictionary<int, ISOComponent> getChildren()
        {
            throw new ISOException("N/A in leaf");
        }
    }
}

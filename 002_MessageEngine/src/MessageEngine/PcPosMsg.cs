using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MessageEngine
{
    /// <summary>
    /// An ISO-8583 message: fields by number (0 is the MTI), packed and unpacked by the packager
    /// given with setPackager.
    /// </summary>
    public class PcPosMsg : ISOComponent
    {
        private readonly SortedDictionary<int, ISOComponent> fields = new SortedDictionary<int, ISOComponent>();
        private ISOPackager packager;
        private byte[] header;
        private int direction;
        private ISOSource source;

        /// <summary>
        /// The packed form from the last pack(); any change to the fields clears it.
        /// </summary>
        public byte[] cachedmsg;

        public PcPosMsg()
        {
        }

        public PcPosMsg(string mti)
        {
            set(new ISOField(0, mti));
        }

        /// <summary>
        /// Adds or replaces the field with c's number; a field with a null value is removed.
        /// </summary>
        public override void set(ISOComponent c)
        {
            if (c.getValue() == null)
                fields.Remove(c.getKey());
            else
                fields[c.getKey()] = c;
            cachedmsg = null;
        }

        public override IDictionary<int, ISOComponent> getChildren()
        {
            return fields;
        }

        public void setPackager(ISOPackager p)
        {
            packager = p;
        }

        public void setHeader(byte[] b)
        {
            header = b;
        }

        /// <param name="direction">1 incoming, 2 outgoing</param>
        public void setDirection(int direction)
        {
            this.direction = direction;
        }

        public void setSource(ISOSource source)
        {
            this.source = source;
        }

        public bool hasField(int fldno)
        {
            return fields.ContainsKey(fldno);
        }

        /// <summary>
        /// The field's value, binary ones as hex; null when the field is absent.
        /// </summary>
        public string getString(int fldno)
        {
            if (!fields.TryGetValue(fldno, out ISOComponent c))
                return null;
            object v = c.getValue();
            return v is byte[] b ? Convert.ToHexString(b) : (string)v;
        }

        public string getMTI()
        {
            return getString(0);
        }

        public byte[] pack()
        {
            cachedmsg = getPackager().pack(this);
            return cachedmsg;
        }

        /// <returns>the number of bytes the message took from b</returns>
        public int unpack(byte[] b)
        {
            return getPackager().unpack(this, b);
        }

        public void unpack(Stream input)
        {
            getPackager().unpack(this, input);
        }

        /// <summary>
        /// The bytes the field-64 MAC is computed over: the message packed with bit 64 on in its
        /// bitmap, up to where field 64's eight bytes begin. Field 64 is the message's last field.
        /// </summary>
        public byte[] mac_pack()
        {
            fields.TryGetValue(64, out ISOComponent mac);
            fields[64] = new ISOBinaryField(64, new byte[8]);
            try
            {
                byte[] b = getPackager().pack(this);
                return b.Take(b.Length - 8).ToArray();
            }
            finally
            {
                if (mac != null)
                    fields[64] = mac;
                else
                    fields.Remove(64);
            }
        }

        private ISOPackager getPackager()
        {
            if (packager == null)
                throw new ISOException("no packager");
            return packager;
        }

        public override string ToString()
        {
            return string.Join(" ", fields.Keys.Select(k => k + "=" + getString(k)));
        }
    }
}

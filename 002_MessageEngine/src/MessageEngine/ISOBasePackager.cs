using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MessageEngine
{
    /// <summary>
    /// Packs a message as its MTI (field 0), the bitmap (field 1) and then every field the bitmap
    /// names, in order, each by the field packager set for its number.
    /// </summary>
    public abstract class ISOBasePackager : ISOPackager
    {
        private ISOFieldPackager[] fieldPackager;
        private Logger logger;
        private string realm;

        protected ISOBasePackager()
        {
        }

        public void setFieldPackager(ISOFieldPackager[] fld)
        {
            fieldPackager = fld;
        }

        public ISOFieldPackager[] getFieldPackager()
        {
            return fieldPackager;
        }

        public byte[] pack(ISOComponent m)
        {
            IDictionary<int, ISOComponent> fields = m.getChildren();
            // Field 0 (the MTI) is required; every other field is optional.
            if (!fields.TryGetValue(0, out ISOComponent mti))
                throw new ISOException("MTI not available");
            int maxField = fields.Keys.Max();
            // Any field above 64 needs the secondary bitmap. Fields {0, 3, 70} give 16 bytes with
            // the first bit set.
            byte[] bitmap = new byte[maxField > 64 ? 16 : 8];
            if (maxField > 64)
                bitmap[0] |= 0x80;
            using (var output = new MemoryStream())
            {
                write(output, 0, mti);
                // Field 1 in the message is skipped; the computed bitmap takes its place.
                foreach (int i in fields.Keys.Where(k => k > 1))
                    bitmap[(i - 1) / 8] |= (byte)(0x80 >> ((i - 1) % 8));
                write(output, 1, new ISOBinaryField(1, bitmap));
                // Fields go out in the order getChildren enumerates them; the bitmap needs that
                // order to be ascending.
                foreach (var field in fields.Where(f => f.Key > 1))
                    write(output, field.Key, field.Value);
                return output.ToArray();
            }
        }

        private void write(MemoryStream output, int i, ISOComponent c)
        {
            byte[] b;
            try
            {
                b = packagerOf(i).pack(c);
            }
            catch (ISOException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new ISOException("error packing field " + i, e);
            }
            output.Write(b, 0, b.Length);
        }

        /// <returns>the number of bytes the message took from b</returns>
        public int unpack(ISOComponent m, byte[] b)
        {
            int offset = 0;
            // offset moves on by the bytes each field reports it took.
            unpackFields(m, (i, c) => offset += packagerOf(i).unpack(c, b, offset));
            return offset;
        }

        public void unpack(ISOComponent m, Stream input)
        {
            unpackFields(m, (i, c) => packagerOf(i).unpack(c, input));
        }

        private void unpackFields(ISOComponent m, Action<int, ISOComponent> read)
        {
            byte[] bitmap = null;
            // Until the bitmap is read the loop stops at field 1; after it, the bound is 64 or
            // 128.
            for (int i = 0; i <= (bitmap == null ? 1 : bitmap.Length * 8); i++)
            {
                if (i > 1 && (bitmap[(i - 1) / 8] & (0x80 >> ((i - 1) % 8))) == 0)
                    continue;
                ISOComponent c = packagerOf(i).createComponent(i);
                try
                {
                    read(i, c);
                }
                catch (ISOException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    throw new ISOException("error unpacking field " + i, e);
                }
                // The bitmap only steers the loop; it is never stored in m.
                if (i == 1)
                    bitmap = (byte[])c.getValue();
                else
                    m.set(c);
            }
        }

        private ISOFieldPackager packagerOf(int i)
        {
            // A bit set for a field without a packager fails the whole message.
            if (i >= fieldPackager.Length || fieldPackager[i] == null)
                throw new ISOException("field " + i + " has no packager");
            return fieldPackager[i];
        }

        public string getFieldDescription(ISOComponent m, int fldNumber)
        {
            return packagerOf(fldNumber).getDescription();
        }

        public PcPosMsg createISOMsg()
        {
            return new PcPosMsg();
        }

        public Logger getLogger()
        {
            return logger;
        }

        public string getRealm()
        {
            return realm;
        }

        public void setLogger(Logger logger, string realm)
        {
            this.logger = logger;
            this.realm = realm;
        }
    }
}

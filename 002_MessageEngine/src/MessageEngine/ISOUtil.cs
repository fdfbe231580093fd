using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MessageEngine
{
    /// <summary>
    /// Helpers of the engine: padding, BCD, dumps and the message MAC.
    /// </summary>
    public static class ISOUtil
    {
        /// <summary>
        /// Left-pads s with zeros to len characters; longer values are refused.
        /// </summary>
        public static string zeropad(string s, int len)
        {
            s = s ?? string.Empty;
            if (s.Length > len)
                throw new ISOException("invalid len " + s.Length + "/" + len);
            return s.PadLeft(len, '0');
        }

        /// <summary>
        /// Hex and printable-ASCII dump, sixteen bytes a line.
        /// </summary>
        public static string hexdump(byte[] b)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < b.Length; i += 16)
            {
                int n = Math.Min(16, b.Length - i);
                sb.Append(i.ToString("X4")).Append("  ");
                for (int j = 0; j < 16; j++)
                    sb.Append(j < n ? b[i + j].ToString("X2") + " " : "   ");
                sb.Append(' ');
                for (int j = 0; j < n; j++)
                    sb.Append(b[i + j] >= 0x20 && b[i + j] < 0x7F ? (char)b[i + j] : '.');
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// The eight-byte MAC of data: DES CBC-MAC (ISO 9797-1 algorithm 1: zero IV, data padded
        /// with zero bytes to whole blocks, the last cipher block).
        /// </summary>
        public static byte[] CalculateMAC(byte[] key, byte[] data)
        {
            byte[] padded = new byte[(data.Length + 7) / 8 * 8];
            Array.Copy(data, padded, data.Length);
            using (DES des = DES.Create())
            {
                des.Key = key;
                byte[] cipher = des.EncryptCbc(padded, new byte[8], PaddingMode.None);
                byte[] mac = new byte[8];
                Array.Copy(cipher, cipher.Length - 8, mac, 0, 8);
                return mac;
            }
        }

        /// <summary>
        /// Packs decimal digits two to a byte. '=' (the track-2 separator) becomes nibble D. An odd
        /// count leaves one spare nibble, set to fill: the first one when padLeft, else the last.
        /// </summary>
        public static byte[] str2bcd(string s, bool padLeft, byte fill = 0)
        {
            int len = s.Length;
            byte[] d = new byte[(len + 1) / 2];
            int start = (len % 2 == 1 && padLeft) ? 1 : 0;
            for (int i = 0; i < d.Length * 2; i++)
            {
                int digit = i - start;
                int nibble = digit >= 0 && digit < len ? nibbleOf(s[digit]) : fill;
                d[i / 2] |= (byte)(i % 2 == 0 ? nibble << 4 : nibble);
            }
            return d;
        }

        /// <summary>
        /// Reads len digits packed by str2bcd from b at offset.
        /// </summary>
        public static string bcd2str(byte[] b, int offset, int len, bool padLeft)
        {
            var sb = new StringBuilder(len);
            int start = (len % 2 == 1 && padLeft) ? 1 : 0;
            for (int i = start; i < len + start; i++)
            {
                int nibble = (i % 2 == 0 ? b[offset + i / 2] >> 4 : b[offset + i / 2]) & 0x0F;
                if (nibble > 9 && nibble != 0x0D)
                    throw new ISOException("invalid BCD digit " + nibble.ToString("X"));
                sb.Append(nibble == 0x0D ? '=' : (char)('0' + nibble));
            }
            return sb.ToString();
        }

        private static int nibbleOf(char c)
        {
            if (c >= '0' && c <= '9')
                return c - '0';
            if (c == '=')
                return 0x0D;
            throw new ISOException("invalid digit '" + c + "'");
        }

        /// <summary>
        /// Reads exactly len bytes from input.
        /// </summary>
        public static byte[] readFully(Stream input, int len)
        {
            byte[] b = new byte[len];
            input.ReadExactly(b, 0, len);
            return b;
        }
    }
}

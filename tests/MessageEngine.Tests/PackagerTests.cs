using System;
using System.IO;
using System.Linq;
using DALLEVO.PcPos.Infrastructure;
using Xunit;

namespace MessageEngine.Tests
{
    /// <summary>
    /// The engine's ISO-8583 rules as HypercomPackager applies them.
    /// </summary>
    public class PackagerTests
    {
        private static PcPosMsg Message(params (int Field, string Value)[] fields)
        {
            var m = new PcPosMsg(Common.ALDEFENMti);
            foreach (var (field, value) in fields)
                m.set(new ISOField(field, value));
            m.setPackager(new HypercomPackager());
            return m;
        }

        [Fact]
        public void PackWritesBcdBitmapsAndLengthPrefixesAndUnpackReadsThemBack()
        {
            PcPosMsg m = Message((3, "000000"), (4, "5000"), (35, "123=5"), (39, "00"), (44, "AB"), (48, "XYZ"), (70, "301"));

            byte[] packed = m.pack();

            Assert.Equal(
                "0200" + "B000000022110000" + "0400000000000000" + // MTI, primary bitmap (bit 1: secondary follows), secondary
                "000000" + "000000005000" + "05123D5F" + "3030" + // BCD fields; LL track 2 with '=' as D and F fill
                "024142" + "000358595A" + "0301",                 // LL and LLL characters, field 70
                Convert.ToHexString(packed));

            var back = new PcPosMsg();
            back.setPackager(new HypercomPackager());
            // unpack returns the count of bytes it used and ignores bytes after the message. The
            // seven extra here stand for whatever follows it on the wire.
            Assert.Equal(packed.Length, back.unpack(packed.Concat(new byte[7]).ToArray()));
            var fromStream = new PcPosMsg();
            fromStream.setPackager(new HypercomPackager());
            fromStream.unpack(new MemoryStream(packed));
            foreach (PcPosMsg u in new[] { back, fromStream })
            {
                Assert.Equal(Common.ALDEFENMti, u.getMTI());
                // Field 4 comes back padded with zeros to its twelve digits, not as "5000" was
                // set.
                Assert.Equal("000000005000", u.getString(4));
                Assert.Equal("123=5", u.getString(35));
                Assert.Equal("XYZ", u.getString(48));
                Assert.Equal("301", u.getString(70));
                Assert.False(u.hasField(5));
            }
        }

        [Fact]
        public void MacCoversTheMessageUpToField64()
        {
            PcPosMsg m = Message((3, Common.ALDEFENPurchase), (4, "5000"), (41, "1234"));
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, m.mac_pack());
            m.set(new ISOBinaryField(64, mac));
            byte[] packed = m.pack();

            // Field 64 is the last eight bytes, as raw bytes. mac_pack is exactly the packed bytes
            // before it, and TerminalServer.Read checks MACs on that basis.
            Assert.Equal(mac, packed.Skip(packed.Length - 8));
            Assert.Equal(mac, ISOUtil.CalculateMAC(Common.SSPkey, packed.Take(packed.Length - 8).ToArray()));
        }

        [Fact]
        public void ValuesOverTheirLengthAndCutMessagesAreRefused()
        {
            Assert.Throws<ISOException>(() => Message((39, "000")).pack());
            // Thirteen digits are over field 4's twelve, and 100 characters are over any two-digit
            // length prefix.
            Assert.Throws<ISOException>(() => Message((4, "1234567890123")).pack());
            Assert.Throws<ISOException>(() => Message((44, new string('A', 100))).pack());

            byte[] packed = Message((3, "000000"), (48, "XYZ")).pack();
            var cut = new PcPosMsg();
            cut.setPackager(new HypercomPackager());
            // A message one byte short throws rather than returning a count. TerminalServer.Read
            // relies on this to wait for more bytes.
            Assert.Throws<ISOException>(() => cut.unpack(packed.Take(packed.Length - 1).ToArray()));
        }
    }
}

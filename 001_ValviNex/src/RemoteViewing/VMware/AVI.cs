using System;
using System.Collections.Generic;

namespace RemoteViewing.VMware
{
    /// <summary>
    /// Each value is a single bit, so flags combine with OR.
    /// </summary>
    [Flags]
    internal enum MainHeaderFlags : uint
    {
        HasIndex = 16,
        MustUseIndex = 32,
        IsInterleaved = 256,
        TrustChunkType = 2048,
        WasCaptureFile = 65536,
        Copyrighted = 131072,
    }

    internal enum FourCC
    {
        /// <summary>
        /// Each code is four ASCII characters read as a little-endian integer. 'RIFF' is stored as
        /// bytes 52 49 46 46.
        /// </summary>
        Riff = 0x46464952, // 'RIFF'
        Hdrl = 0x6C726468, // 'hdrl'
        Avi = 0x20495641, // 'AVI '
        Avih = 0x68697661, // 'avih'
        Strl = 0x6C727473, // 'strl'
        Strh = 0x68727473, // 'strh'
        Strf = 0x66727473, // 'strf'
        Strn = 0x6E727473, // 'strn'
        Vids = 0x73646976, // 'vids'
        Indx = 0x78646E69, // 'indx'
        List = 0x5453494C, // 'LIST'
        Odml = 0x6C6D646F, // 'odml'
        Dmlh = 0x686C6D64, // 'dmlh'
        Junk = 0x4B4E554A, // 'JUNK'
        Movi = 0x69766F6D, // 'movi'
        Dc = 0x63640000,   // 'dc\0\0' for uncompressed bitmap, alpha, and inverted alpha
        Dc00 = 0x63643030, // 'dc00' for palleted and inverted palleted
        Ix = 0x7869, // 'ix' in little-endian, a special Index number that gets replaced by stream num
        VMnc = 0x636E4D56, // 'VMnc'
    }

    internal struct Chunk
    {
        public FourCC FourCC;
        public Int32 Size;
    }

    /// <summary>
    /// Fields are declared in header order: list tag, size, then the list's own type code.
    /// </summary>
    internal struct List
    {
        public FourCC ListType;
        public UInt32 Size;
        public FourCC FourCC;
    }

    internal enum IndexType : byte
    {
        IndexOfIndexes = 0x00,
        IndexOfChunks = 0x01,
        IndexIsData = 0x80,
    }

    internal enum IndexSubType : byte
    {
        None = 0,
        AviIndexToField = 0X01
    }

    internal struct AviSuperIndexEntry
    {
        /// <summary>
        /// Offset is 64-bit, so entries can point past Int32.MaxValue bytes into the file.
        /// </summary>
        public Int64 Offset;
        public Int32 Size;
        public Int32 Duration;
    }

}

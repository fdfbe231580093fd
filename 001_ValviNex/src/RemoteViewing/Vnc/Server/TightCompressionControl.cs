using System;

namespace RemoteViewing.Vnc.Server
{
    /// <summary>
    /// Compression method indicator for Tight encoding.
    /// </summary>
    [Flags]
    internal enum TightCompressionControl : byte
    {
        //
        // Stream resets.
        //

        /// <summary>
        /// Signals a zlib stream reset.
        /// </summary>
        ResetStream0 = 0x01,

        /// <summary>
        /// Signals a zlib stream reset.
        /// </summary>
        ResetStream1 = 0x02,

        /// <summary>
        /// Signals a zlib stream reset.
        /// </summary>
        ResetStream2 = 0x04,

        /// <summary>
        /// Signals a zlib stream reset.
        /// </summary>
        ResetStream3 = 0x08,

        //
        // Stream use indicators.
        //

        /// <summary>
        /// Signals usage of zlib stream 0.
        /// </summary>
        UseStream0 = 0x00,

        /// <summary>
        /// Signals usage of zlib stream 1.
        /// </summary>
        UseStream1 = 0x10,

        /// <summary>
        /// Signals usage of zlib stream 2.
        /// </summary>
        UseStream2 = 0x20,

        /// <summary>
        /// Signals usage of zlib stream 3.
        /// </summary>
        UseStream3 = 0x30,

        //
        // Encoding types.
        //

        /// <summary>
        /// Indicates that a filter ID is read from the server in the update message.
        /// </summary>
        ReadFilterId = 0x40,

        /// <summary>
        /// Signals the use of basic compression.
        /// </summary>
        BasicCompression = 0x00,

        /// <summary>
        /// Signals the use of fill compression.
        /// </summary>
        FillCompression = 0x80,

        /// <summary>
        /// Signals the use of JPEG compression.
        /// </summary>
        JpegCompression = 0x90
    }

}

/*
 * Public choice between basic and JPEG compression for Tight encoding.
 */
namespace RemoteViewing.Vnc.Server
{
    public enum TightCompression
    {
        Basic,
        Jpeg
    }
}

// Stands in for the five types of the public RemoteViewing VNC package (not served) that the files
// in 001_ValviNex/src/RemoteViewing name; those files use no members of them.
using System;

namespace RemoteViewing.Vnc
{
    public class VncFramebuffer
    {
    }

    public class VncClient
    {
    }

    public class PointerChangedEventArgs : EventArgs
    {
    }
}

namespace RemoteViewing.Vnc.Server
{
    public class KeyChangedEventArgs : EventArgs
    {
    }

    public interface IVncServerSession
    {
    }
}

/*
 * Contract for handling KeyChangedEventArgs events through an event-handler-shaped method.
 */
using RemoteViewing.Vnc.Server;

namespace RemoteViewing.Vnc
{
    public interface IVncRemoteKeyboard
    {
        void HandleKeyEvent(object sender, KeyChangedEventArgs e);
    }
}

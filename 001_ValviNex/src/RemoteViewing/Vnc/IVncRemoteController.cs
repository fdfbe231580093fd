/*
 * Contract for handling PointerChangedEventArgs events through an event-handler-shaped method.
 */
namespace RemoteViewing.Vnc
{
    public interface IVncRemoteController
    {
        void HandleTouchEvent(object sender, PointerChangedEventArgs e);
    }
}

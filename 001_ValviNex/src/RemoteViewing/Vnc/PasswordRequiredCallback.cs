/*
 * Delegate that takes the VncClient and returns a password as a char array.
 */
namespace RemoteViewing.Vnc
{
    public delegate char[] PasswordRequiredCallback(VncClient client);
}

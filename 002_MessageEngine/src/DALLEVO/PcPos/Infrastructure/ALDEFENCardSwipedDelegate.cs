namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// Raised in Async mode when the terminal reports the card it read.
    /// </summary>
    public delegate void ALDEFENCardSwipedDelegate(PosResult result);
}

namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// Raised in Async mode with the outcome of an operation.
    /// </summary>
    public delegate void ALDEFENPosResultReceivedDelegate(PosResult result);
}

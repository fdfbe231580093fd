namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// Where a transaction stands in its exchange with the terminal.
    /// </summary>
    public enum MsgState
    {
        Start,
        CardSwiped,
        ResultReceived,
        End
    }
}

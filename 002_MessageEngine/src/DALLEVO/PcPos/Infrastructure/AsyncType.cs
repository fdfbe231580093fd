namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// Sync: an operation returns the terminal's result. Async: it returns at once and the result
    /// comes through the PosResultReceived event.
    /// </summary>
    public enum AsyncType
    {
        Sync,
        Async
    }
}

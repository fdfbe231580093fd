namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// Which phone bill is asked for; sent as its number.
    /// </summary>
    public enum PhoneBillType
    {
        MidTerm = 1,
        EndTerm = 2
    }
}

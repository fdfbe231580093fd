namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// How a report's transactions are chosen.
    /// </summary>
    public enum ReportFilterType
    {
        ByDate,
        BySerial,
        ByTime
    }
}

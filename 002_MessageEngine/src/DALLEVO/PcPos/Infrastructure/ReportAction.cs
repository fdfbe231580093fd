namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// Report as a list of transactions or as their sums. Numbered from 1; the terminal counts
    /// from 0.
    /// </summary>
    public enum ReportAction
    {
        List = 1,
        Sum = 2
    }
}

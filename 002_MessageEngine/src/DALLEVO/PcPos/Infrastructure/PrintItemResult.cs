namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// One line of the additional data that the terminal prints on the receipt.
    /// </summary>
    public class PrintItemResult
    {
        public string Title { get; set; }
        public string Value { get; set; }
    }
}

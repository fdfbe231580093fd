namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// Single purchase id (the default) or a list of them for a multi-account purchase.
    /// </summary>
    public enum MultiPurchaseID
    {
        PurchaseMD,
        MultiPurchadeMID
    }
}

namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// Language of the ResponseDescription texts that Common.GetResponseMessage returns.
    /// </summary>
    public enum ResponseLanguage
    {
        Farsi,
        English
    }
}

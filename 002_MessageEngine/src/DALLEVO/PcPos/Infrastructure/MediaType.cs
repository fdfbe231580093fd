namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// Transport to the terminal. None, the default, is what a factory has before SetCom or SetLan.
    /// </summary>
    public enum MediaType
    {
        None,
        Com,
        Network
    }
}

using System.Runtime.InteropServices;

namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// The second COM event source that PcPosFactory names; it adds no events of its own.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPcPosFactory : IPcPosFactoryEventBase
    {
    }
}

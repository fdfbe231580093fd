using System.Runtime.InteropServices;

namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// COM event sink of PcPosFactory: one method per event.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPcPosFactoryEventBase
    {
        void CardSwiped(PosResult result);
        void PosResultReceived(PosResult result);
    }
}

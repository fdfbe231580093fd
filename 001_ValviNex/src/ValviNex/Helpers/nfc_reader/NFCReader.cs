using System.Runtime.InteropServices;

namespace ValviNex
{
    /// <summary>
    /// A contactless card reader through PC/SC (winscard.dll): the first reader the system lists.
    /// A background watch raises CardInserted and CardEjected; Connect opens the card for
    /// GetCardUID and GetCardATR until Disconnect. Without a PC/SC service nothing is raised and
    /// Connect answers false.
    /// </summary>
    public class NFCReader
    {
        public delegate void CardEventHandler();

        public event CardEventHandler CardInserted;
        public event CardEventHandler CardEjected;

        private const uint SCARD_SCOPE_USER = 0;
        private const uint SCARD_SHARE_SHARED = 2;
        private const uint SCARD_PROTOCOL_T0 = 1;
        private const uint SCARD_PROTOCOL_T1 = 2;
        private const uint SCARD_LEAVE_CARD = 0;
        private const uint SCARD_STATE_UNAWARE = 0x0000;
        private const uint SCARD_STATE_CHANGED = 0x0002;
        private const uint SCARD_STATE_EMPTY = 0x0010;
        private const uint SCARD_STATE_PRESENT = 0x0020;
        private const int SCARD_S_SUCCESS = 0;
        private const int SCARD_E_TIMEOUT = unchecked((int)0x8010000A);

        [StructLayout(LayoutKind.Sequential)]
        private struct SCARD_IO_REQUEST
        {
            public uint dwProtocol;
            public uint cbPciLength;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct SCARD_READERSTATE
        {
            public string szReader;
            public IntPtr pvUserData;
            public uint dwCurrentState;
            public uint dwEventState;
            public uint cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)] public byte[] rgbAtr;
        }

        [DllImport("winscard.dll")]
        private static extern int SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int SCardListReaders(IntPtr hContext, string mszGroups, byte[] mszReaders, ref uint pcchReaders);

        [DllImport("winscard.dll", EntryPoint = "SCardConnectA", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);

        [DllImport("winscard.dll")]
        private static extern int SCardDisconnect(IntPtr hCard, uint dwDisposition);

        [DllImport("winscard.dll", EntryPoint = "SCardStatusA", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int SCardStatus(IntPtr hCard, IntPtr szReaderName, ref uint pcchReaderLen, out uint pdwState, out uint pdwProtocol, byte[] pbAtr, ref uint pcbAtrLen);

        [DllImport("winscard.dll")]
        private static extern int SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, uint cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref uint pcbRecvLength);

        [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeA", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern int SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, uint cReaders);

        private readonly IntPtr _context = IntPtr.Zero;
        private IntPtr _card = IntPtr.Zero;
        private uint _protocol;

        public NFCReader()
        {
            if (SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out _context) != SCARD_S_SUCCESS)
            {
                _context = IntPtr.Zero;
                return;
            }

            var watch = new Thread(WatchCard) { IsBackground = true, Name = "NFC reader watch" };
            watch.Start();
        }

        /// <summary>
        /// The first reader's name, or null when the system lists none.
        /// </summary>
        private string GetReaderName()
        {
            uint length = 0;
            if (SCardListReaders(_context, null, null, ref length) != SCARD_S_SUCCESS || length == 0)
            {
                return null;
            }
            var readers = new byte[length];
            if (SCardListReaders(_context, null, readers, ref length) != SCARD_S_SUCCESS)
            {
                return null;
            }
            // A list of zero-terminated names ending with an empty one.
            var first = System.Text.Encoding.ASCII.GetString(readers).Split('\0')[0];
            return string.IsNullOrEmpty(first) ? null : first;
        }

        private void WatchCard()
        {
            uint knownState = SCARD_STATE_UNAWARE;
            while (true)
            {
                var readerName = GetReaderName();
                if (readerName == null)
                {
                    Thread.Sleep(1000);
                    continue;
                }

                var states = new[] { new SCARD_READERSTATE { szReader = readerName, dwCurrentState = knownState, rgbAtr = new byte[36] } };
                var result = SCardGetStatusChange(_context, 1000, states, 1);
                if (result == SCARD_E_TIMEOUT)
                {
                    continue;
                }
                if (result != SCARD_S_SUCCESS)
                {
                    Thread.Sleep(1000);
                    continue;
                }

                var newState = states[0].dwEventState & ~SCARD_STATE_CHANGED;
                if ((newState & SCARD_STATE_PRESENT) != 0 && (knownState & SCARD_STATE_PRESENT) == 0)
                {
                    CardInserted?.Invoke();
                }
                else if ((newState & SCARD_STATE_EMPTY) != 0 && (knownState & SCARD_STATE_PRESENT) != 0)
                {
                    CardEjected?.Invoke();
                }
                knownState = newState;
            }
        }

        public bool Connect()
        {
            if (_context == IntPtr.Zero)
            {
                return false;
            }
            var readerName = GetReaderName();
            if (readerName == null)
            {
                return false;
            }
            return SCardConnect(_context, readerName, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1, out _card, out _protocol) == SCARD_S_SUCCESS;
        }

        /// <summary>
        /// The card's UID in hex through the readers' get-data command (FF CA 00 00 Le); length
        /// asks for that many bytes, 0 for the whole UID. Empty when the card refuses.
        /// </summary>
        public string GetCardUID(int length)
        {
            var command = new byte[] { 0xFF, 0xCA, 0x00, 0x00, (byte)length };
            var answer = new byte[258];
            uint answerLength = (uint)answer.Length;
            var sendPci = new SCARD_IO_REQUEST { dwProtocol = _protocol, cbPciLength = (uint)Marshal.SizeOf<SCARD_IO_REQUEST>() };
            if (SCardTransmit(_card, ref sendPci, command, (uint)command.Length, IntPtr.Zero, answer, ref answerLength) != SCARD_S_SUCCESS)
            {
                return string.Empty;
            }
            // The data is followed by the status word, 90 00 for success.
            if (answerLength < 2 || answer[answerLength - 2] != 0x90 || answer[answerLength - 1] != 0x00)
            {
                return string.Empty;
            }
            return Convert.ToHexString(answer, 0, (int)answerLength - 2);
        }

        public string GetCardATR()
        {
            uint readerLength = 0;
            var atr = new byte[36];
            uint atrLength = (uint)atr.Length;
            if (SCardStatus(_card, IntPtr.Zero, ref readerLength, out _, out _, atr, ref atrLength) != SCARD_S_SUCCESS)
            {
                return string.Empty;
            }
            return Convert.ToHexString(atr, 0, (int)atrLength);
        }

        public void Disconnect()
        {
            if (_card != IntPtr.Zero)
            {
                SCardDisconnect(_card, SCARD_LEAVE_CARD);
                _card = IntPtr.Zero;
            }
        }
    }
}

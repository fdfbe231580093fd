/*
 * Drives request and response exchanges with a payment terminal over a BaseChannel using ISO-style
 * messages. Create* methods build each outgoing PcPosMsg with local time and date in fields 12 and
 * 13 and a MAC in field 64. Most transaction methods validate input, call
 * TransactionInitialization, send, and then wait in DoSyncOperation or an inline copy of it.
 * ALDEFENSerialResultReceived handles incoming messages and updates the shared DataReceived,
 * WaitForAckNak, ALDEFENMsgState and PcPosMsgResult, which Sync-mode waits poll every 100 ms. In
 * Async mode results leave through events raised by CardSwipedReceived and PosResultReceived.
 * Creation must precede Initialization, and EndOfTransaction resets state and disposes after each
 * exchange.
 */
namespace DALLEVO.PcPos.BaseClasses
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO.Ports;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using System.Globalization;
    using System.Text.RegularExpressions;
    using log4net;
    using MessageEngine;
    using DALLEVO.PcPos.Infrastructure;

    /// <summary>
    /// Channel must be set before an exchange starts; the methods here that check it give up with
    /// null or code 03 when it is null. Pack comes from Initialization, the timers and logger from
    /// Creation, and ALDEFENMediaType decides whether a network connection is opened and closed
    /// around each exchange.
    /// </summary>
    internal abstract class PcPos
    {
        // Fields
        private AsyncType _asyncType;
        /// <summary>
        /// Backing field for ALDEFENMsgState. Start means no exchange is in progress:
        /// TransactionInitialization only replaces Start with the requested state, and
        /// EndOfTransaction and Dispose put Start back.
        /// </summary>
        private MsgState _msgStatePcStart = MsgState.Start;
        /// <summary>
        /// Language passed to every ConvertValidatedPosResult and GetResponseMessage call in this
        /// class, so response descriptions follow the choice made in Initialization.
        /// </summary>
        private ResponseLanguage _language;

        internal bool ReInitialization;
        /// <summary>
        /// Set true by ALDEFENSerialResultReceived once the terminal answers with the ack or nak
        /// code in field 39, and cleared by the request builders. AckNakResultReceived reads it
        /// when the ack/nak timer fires: if it is still false, no ack or nak arrived and a Nak
        /// message is produced as the result.
        /// </summary>
        internal bool WaitForAckNak;
        /// <summary>
        /// Completion flag polled by every Sync-mode wait loop. The request builders and
        /// ALDEFENSerialResultReceived clear it; the receive handler sets it when a message ends
        /// the exchange, and both timer callbacks set it in Sync mode so that a loop also stops
        /// when a timer fires.
        /// </summary>
        internal bool DataReceived;
        /// <summary>
        /// Overall response timer. Its timeout event goes to RaiseTimeoutPcPosMsg, and wait loops
        /// stop once EndofTimer is true, after which a timeout message is sent and converted as the
        /// result. Its AsyncType is kept equal to this object's through the AsyncType setter.
        /// </summary>
        internal SepTimer SepTimer;
        /// <summary>
        /// Second timer armed after each send with a per-method period: 1000 in DoSyncOperation,
        /// 500 in GetReport and GetAuthorizedOperations, 0 in ConnectionTest, GetTerminalNumber and
        /// Wait_For_Result. Its event goes to AckNakResultReceived, and ALDEFENSerialResultReceived
        /// unsets it as soon as an ack or nak arrives.
        /// </summary>
        internal SepTimer AckNakTimer;

        // Properties
        internal AsyncType AsyncType
        {
            get
            {
                return this._asyncType;
            }
            // The mode is copied into SepTimer too, so the timer and this object agree on Sync or
            // Async. Before Creation SepTimer is null and only the field changes; Initialization
            // assigns this property after Creation has built the timer, so the timer does receive
            // the mode.
            set
            {
                this._asyncType = value;
                if (this.SepTimer != null)
                    this.SepTimer.AsyncType = value;
            }
        }

        internal int Timeout;
        /// <summary>
        /// Result object shared across the whole exchange. Conversions replace it with a new
        /// instance, ALDEFENRaiseError creates one when it is null, report parts and
        /// authorized-operation flags are written into it directly, and Dispose skips stopping the
        /// timers while it is null.
        /// </summary>
        internal PosResult ALDEFENPosResult;

        /// <summary>
        /// Final message taken from Channel.PosMsg by ALDEFENSerialResultReceived. Sync waits
        /// convert it into ALDEFENPosResult once ALDEFENMsgState is End, and the Async
        /// end-of-transmission branch converts it when delivering the result.
        /// </summary>
        internal PcPosMsg PcPosMsgResult;
        /// <summary>
        /// Set at the start of each transaction method. ALDEFENSerialResultReceived reads it to
        /// decide whether a timeout reply arriving in state Start ends the exchange (only for
        /// Purchase and QRTransaction), and switches it to QRTransaction when a QR result arrives.
        /// </summary>
        internal TransactionType ALDEFENTransactionType;

        /// <summary>
        /// Message state of the current exchange, moving from Start to CardSwiped or ResultReceived
        /// and then End. The setter also copies the value to Channel.MsgStatePcStart when a channel
        /// exists, so every state change made here is seen by the channel.
        /// </summary>
        internal MsgState ALDEFENMsgState
        {
            get
            {
                return this._msgStatePcStart;
            }
            set
            {
                this._msgStatePcStart = value;
                if (this.Channel != null)
                    this.Channel.MsgStatePcStart = value;
            }
        }

        /// <summary>
        /// Only MediaType.Network changes behaviour here: it makes setup connect the channel when
        /// it is not connected, and makes Dispose close the socket.
        /// </summary>
        protected MediaType ALDEFENMediaType;
        /// <summary>
        /// Packager used both to pack outgoing messages for the MAC and to turn received or locally
        /// built messages into PosResult objects; Initialization creates one if none was assigned.
        /// </summary>
        internal HypercomPackager Pack { get; set; }
        /// <summary>
        /// Transport to the terminal: send, connect and closeSocket go through it, and its PosMsg
        /// holds the received message that the receive handler stores as PcPosMsgResult.
        /// </summary>
        internal BaseChannel Channel { get; set; }
        /// <summary>
        /// Chosen by PosStarterPurchase and PcStarterPurchase from the PurchaseID length, and read
        /// by CreatePcStarterPurchase and CreatePosStarterPurchase to set fields 24 and 25. It is
        /// only assigned when a PurchaseID is given, so a call without one keeps the value left by
        /// an earlier call.
        /// </summary>
        internal MultiPurchaseID SSPpurchaseType;

        // Events
        public delegate void ALDEFENPosTimeoutDelegate();

        /// <summary>
        /// Sheba entries decrypted from application settings by Initialization, keyed by their
        /// index. When it holds entries, the Pc purchase methods read amounts as value;amount pairs
        /// and map them onto these indexes instead of checking a comma-separated sum.
        /// </summary>
        private Dictionary<int, string> ShebaRepository;
        /// <summary>
        /// Logger created in Creation; any method here that logs needs Creation to have run first.
        /// </summary>
        private log4net.ILog log;

        // Methods
        #region Subscriptions And DLL Events

        internal event ALDEFENCardSwipedDelegate ALDEFENCardSwiped;

        /// <summary>
        /// Raised by PosResultReceived with the final ALDEFENPosResult, which is how Async-mode
        /// callers receive both results and errors.
        /// </summary>
        internal event ALDEFENPosResultReceivedDelegate ALDEFENPosResultReceived;

        #endregion

         


        /// <summary>
        /// Sets up the logger and both timers. The null checks mean a second call neither creates
        /// new timers nor attaches the timeout handlers twice. This must run before Initialization,
        /// which calls SepTimer.SetTimer.
        /// </summary>
        protected void Creation()
        {
            log = LogManager.GetLogger("DALLEVO_LOG");
            this.ReInitialization = true;
            if (this.SepTimer == null)
            {
                this.SepTimer = new SepTimer();
                this.SepTimer.ALDEFENPosTimeout += RaiseTimeoutPcPosMsg;
                this.SepTimer.InitTimer();
            }
            if (this.AckNakTimer == null)
            {
                this.AckNakTimer = new SepTimer();
                this.AckNakTimer.ALDEFENPosTimeout += AckNakResultReceived;
                this.AckNakTimer.InitTimer();
            }
        }

        /// <summary>
        /// Resets per-session state, arms SepTimer with the timeout and checks the Sheba settings.
        /// Problems found in the settings are reported through ALDEFENRaiseError with code 73, but
        /// Initialization itself still returns normally.
        /// </summary>
        public virtual void Initialization(ResponseLanguage language, int timeout, AsyncType asyncType)
        {
            // Code to initialization the PcPos. Can be overriden by derived classes if required
            if (this.Pack == null)
                this.Pack = new HypercomPackager();
            // SepTimer comes from Creation; without it this line throws.
            this.SepTimer.SetTimer(timeout);
            this.WaitForAckNak = false;
            this.ALDEFENPosResult = new PosResult();
            // Assigned through the property so that SepTimer gets the same mode.
            this.AsyncType = asyncType;
            this.ALDEFENTransactionType = TransactionType.None;
            this._language = language;

            #region CheckSheba
            // Key handed to Common.Decryption for every Sheba setting below.
            byte[] key = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            ShebaRepository = new Dictionary<int, string>();
            int shebaCount = 0;
            string[] decShebaSettings = null;
            // Enumerating AppSettings yields the setting keys. Keys are matched case-insensitively
            // by prefix: a shebasetting key carries the expected count and checksum characters,
            // and each sheba_ key carries one entry.
            foreach (var settingKey in System.Configuration.ConfigurationManager.AppSettings)
            {
                if (settingKey.ToString().ToLower().StartsWith("shebasetting"))
                {
                    // Each setting value is a dash-separated list of decimal bytes, such as
                    // 12-200-7 giving bytes 12, 200 and 7; Convert.ToByte throws on anything
                    // outside 0 to 255. The decrypted bytes are read as ASCII and cut at the first
                    // NUL. This branch has no try, so a malformed shebasetting value throws out of
                    // Initialization.
                    var encSheba = System.Configuration.ConfigurationManager.AppSettings[settingKey.ToString()];
                    var shebaBytes = encSheba.Split('-');
                    byte[] shebaByteSplitted = shebaBytes.Select(s => Convert.ToByte(s)).ToArray();
                    var shebaRawString = Encoding.ASCII.GetString(Common.Decryption(shebaByteSplitted, key));
                    string[] shebaRawString1stSplitted = shebaRawString.Split('\0');

                    // The decrypted text splits on dashes into the count followed by one checksum
                    // entry per index: for 2-A-B the count is 2, index 0 uses A and index 1 uses
                    // B. If several shebasetting keys exist, the last one read wins.
                    decShebaSettings = shebaRawString1stSplitted[0].Split('-');

                    // An unparsable count leaves shebaCount at 0.
                    int.TryParse(decShebaSettings[0], out shebaCount);
                }
                else if (settingKey.ToString().ToLower().StartsWith("sheba_"))
                {
                    // Decrypted text has the form index-value followed by NUL padding; for 0-XYZ
                    // the entry is index 0 with value XYZ. A bad byte list, a value with no dash,
                    // or a repeated index (Dictionary.Add throws) skips only this key.
                    try
                    {
                        var encSheba = System.Configuration.ConfigurationManager.AppSettings[settingKey.ToString()];
                        var shebaBytes = encSheba.Split('-');

                        byte[] shebaByteSplitted = shebaBytes.Select(s => Convert.ToByte(s)).ToArray();

                        var shebaRawString = Encoding.ASCII.GetString(Common.Decryption(shebaByteSplitted, key));

                        string[] shebaRawString1stSplitted = shebaRawString.Split('-');

                        string[] shebaRawString2ndSplitted = shebaRawString1stSplitted[1].Split('\0');

                        int shebaIndex = 0;

                        // An unparsable index becomes 0.
                        int.TryParse(shebaRawString1stSplitted[0], out shebaIndex);
                        ShebaRepository.Add(shebaIndex, shebaRawString2ndSplitted[0]);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }
            // Each stored value's character seven places from its end must equal the first
            // character of that index's checksum entry; for a 26-character value that is position
            // 19. A mismatch raises code 73 and the loop goes on, so each bad entry raises its own
            // error. This needs the shebasetting key to have been read whenever any sheba_ entry
            // was loaded.
            foreach (var item in ShebaRepository)
            {
                #region CheckCheckSum
                if (item.Value[item.Value.Length - 7] == decShebaSettings[item.Key + 1][0])
                {
                    continue;
                }
                else
                {
                    ALDEFENRaiseError("73");
                }
                #endregion
            }
            // The number of loaded entries must equal the count from the shebasetting key; with no
            // Sheba settings at all both are 0 and nothing is raised.
            if (ShebaRepository.Count != shebaCount)
            {
                ALDEFENRaiseError("73");
            }
            #endregion
        }

        /// <summary>
        /// Closes the network socket, stops both timers and returns the state to Start.
        /// EndOfTransaction calls it after each finished exchange, so a network connection is
        /// reopened by TransactionInitialization on the next one.
        /// </summary>
        internal virtual void Dispose()
        {
            // Common code to dispose the instance of the derived classes

            // Close the com port or connection
            if (this.ALDEFENMediaType == MediaType.Network)
            {
                if (this.Channel != null)
                    this.Channel.closeSocket();
            }

            // With a null result object the timers are left running and the state is not reset
            // here.
            if (ALDEFENPosResult == null)
                return;
            // stop the timer
            if (this.SepTimer != null)
                this.SepTimer.UnSetTimer();
            if (this.AckNakTimer != null)
                this.AckNakTimer.UnSetTimer();

            // Set the message state to start for independent transactions
            this.ALDEFENMsgState = MsgState.Start;
        }

        /// <summary>
        /// Builds the timeout message. The builders here follow one order: fields first, then the
        /// packager, then mac_pack over the fields so far, and only then field 64 with the MAC from
        /// Common.SSPkey, so the MAC never covers itself; the header is emptied last. This message
        /// is both sent to the terminal and converted locally into the timeout result.
        /// </summary>
        internal PcPosMsg CreateTimeoutPcPosMsg(HypercomPackager pack)
        {
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENTimeout));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.setPackager(pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        /// <summary>
        /// Same layout as the timeout message, with the cancel processing code in field 3.
        /// </summary>
        internal PcPosMsg CreateDisposePcPosMsg(HypercomPackager pack)
        {
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENCancle));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.setPackager(pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        /// <summary>
        /// Ack for a received message. When the received message has field 41, it is echoed
        /// left-padded with zeros to 8 characters (1234 becomes 00001234) and set before the MAC is
        /// computed, so the MAC covers it.
        /// </summary>
        internal PcPosMsg CreateAckPcPosMsg(HypercomPackager pack, PcPosMsg posMsg)
        {
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENAck));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            if (posMsg != null && posMsg.hasField(41))
                result.set(new ISOField(41, posMsg.getString(41).PadLeft(8, '0')));
            result.setPackager(pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        /// <summary>
        /// Nak with the same optional field 41 echo as the ack; the callers in this class pass
        /// null, so their naks carry no field 41.
        /// </summary>
        internal PcPosMsg CreateNakPcPosMsg(HypercomPackager pack, PcPosMsg posMsg)
        {
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENNack));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            if (posMsg != null && posMsg.hasField(41))
                result.set(new ISOField(41, posMsg.getString(41).PadLeft(8, '0')));
            result.setPackager(pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        /// <summary>
        /// Invalid-data message carrying only fields 3, 12, 13, 25 and the MAC.
        /// </summary>
        internal PcPosMsg CreateInvalidDataPcPosMsg(HypercomPackager pack)
        {
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENInvalid));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.setPackager(pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        /// <summary>
        /// First message of a payment service exchange, with Common.ALDEFENStep1 in field 46. Like
        /// the other request builders it clears WaitForAckNak and DataReceived, so the wait that
        /// follows does not see flags left by an earlier message.
        /// </summary>
        internal PcPosMsg CreatePaymentServiceRequest()
        {
            this.WaitForAckNak = false;
            this.DataReceived = false;
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENPaymentService));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.set(new ISOField(46, Common.ALDEFENStep1));
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        /// <summary>
        /// Balance request: the common fields plus the currency in field 49.
        /// </summary>
        internal PcPosMsg CreateBalance()
        {
            this.WaitForAckNak = false;
            this.DataReceived = false;
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENBalance));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        /// <summary>
        /// Create Bill Payment PcPosMsg
        /// </summary>
        /// <param name="billId">Bill Id in Bill Number Length (26 Digit)</param>
        /// <param name="paymentId">Bill Id in Payment Number Length (13 Digit)</param>
        /// <param name="additionalData">Additional Data Length (max.200)</param>
        /// <param name="referenceData">Reference Data (max.100)</param>
        /// <param name="valideData">true=all input ok : false some input faild</param>
        /// <returns></returns>
        internal PcPosMsg CreateBillPayment(string billId, string paymentId, string additionalData, string referenceData, out bool valideData)
        {
            // Returns null with valideData false when Common.ValidatePaymentId gives an empty
            // result for the two ids, which BillPayment turns into code 04; otherwise builds the
            // bill message with billId in field 60 and paymentId in field 61.
            this.WaitForAckNak = false;
            this.DataReceived = false;
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            if (string.IsNullOrEmpty(Common.ValidatePaymentId(billId, paymentId)))
            {
                valideData = false;
                return null;
            }
            // An over-long reference is only logged; CheckReferenceData still passes anything up
            // to 150 characters and drops longer text.
            if (referenceData != null && referenceData.Length > 100)
            {
                log.Warn("CreateBillPayment referenceData Length Exceed." +"Id: " + requestId + " , referenceData Length: " + referenceData.Length.ToString());
            }
            valideData = true;
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENBill));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.set(new ISOField(46, "200"));
            // Additional data is XML turned into a print message for field 48; if the XML
            // conversion fails, only a warning is logged and the message is sent without field 48.
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> printItemResultList;
                if (Common.ConvertXmlToPrintResult(additionalData, out printItemResultList))
                {
                    var printRes = Common.CreatePrintMessage(printItemResultList);
                    if (printRes != null)
                        result.set(new ISOField(48, printRes));
                }
                else
                {
                    log.Warn("in CreateBillPayment method - pcStarterPurchase additionalDataProblem."+"Id: " + requestId + " ,  additionalData: " + additionalData);
                }
            }

           
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            var checkVal=CheckReferenceData(referenceData);
            if (checkVal != null)
            {
                result.set(new ISOField(56, checkVal));
            }
            result.set(new ISOField(60, billId));
            result.set(new ISOField(61, paymentId));
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        /// <summary>
        /// Bill request: same field 3 as a bill payment, but field 46 is 300 instead of 200 and
        /// there are no bill fields.
        /// </summary>
        internal PcPosMsg CreateBillRequest()
        {
            this.WaitForAckNak = false;
            this.DataReceived = false;
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();

            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENBill));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.set(new ISOField(46, "300"));
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        /// <summary>
        /// Inquiry for the MCIBill processing code: field 46 is 100, the number goes in field 60
        /// and the PhoneBillType as its integer value in field 61.
        /// </summary>
        internal PcPosMsg CreateMCIBillInquery(string mciNumber, PhoneBillType mciBillType)
        {
            this.WaitForAckNak = false;
            this.DataReceived = false;
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.SSPMCIBill));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.set(new ISOField(46, "100"));
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            result.set(new ISOField(60, mciNumber));
            result.set(new ISOField(61, ((int)mciBillType).ToString()));
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        /// <summary>
        /// Payment for the MCIBill processing code: field 46 is 200, with optional print data in
        /// 48, reference text in 56, and number and bill type in 60 and 61.
        /// </summary>
        internal PcPosMsg CreateMCIBillPayment(string mciNumber, PhoneBillType mciBillType, string additionalData, string referenceData)
        {
            this.WaitForAckNak = false;
            this.DataReceived = false;
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            if (referenceData != null && referenceData.Length > 100)
            {
                log.Warn("CreateMCIBillPayment referenceData Length Exceed." + "Id: " + requestId + " , referenceData Length: " + referenceData.Length.ToString());
            }
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.SSPMCIBill));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.set(new ISOField(46, "200"));
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> printItemResultList;
                if (Common.ConvertXmlToPrintResult(additionalData, out printItemResultList))
                {
                    var printRes = Common.CreatePrintMessage(printItemResultList);
                    if (printRes != null)
                        result.set(new ISOField(48, printRes));
                }
                else
                {
                    log.Warn("in CreateMCIBillPayment method - PcStarterPurchase additionalDataProblem."+"Id: " + requestId + " , additionalData: " + additionalData);
                }
            }
        
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            var checkVal = CheckReferenceData(referenceData);
            if (checkVal != null)
            {
                result.set(new ISOField(56, checkVal));
            }
            result.set(new ISOField(60, mciNumber));
            result.set(new ISOField(61, ((int)mciBillType).ToString()));
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        /// <summary>
        /// Request for the MCIBill processing code with field 46 set to 300 and no number or bill
        /// type.
        /// </summary>
        internal PcPosMsg CreateMCIBillRequest()
        {
            this.WaitForAckNak = false;
            this.DataReceived = false;
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.SSPMCIBill));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.set(new ISOField(46, "300"));
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        /// <summary>
        /// Inquiry for the TCIBill processing code, laid out like the MCIBill inquiry.
        /// </summary>
        internal PcPosMsg CreateTCIBillInquery(string phoneNumber, PhoneBillType billType)
        {
            this.WaitForAckNak = false;
            this.DataReceived = false;
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.SSPTCIBill));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.set(new ISOField(46, "100"));
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            result.set(new ISOField(60, phoneNumber));
            result.set(new ISOField(61, ((int)billType).ToString()));
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        /// <summary>
        /// Payment for the TCIBill processing code, laid out like the MCIBill payment.
        /// </summary>
        internal PcPosMsg CreateTCIBillPayment(string phoneNumber, PhoneBillType billType, string additionalData, string referenceData)
        {
            this.WaitForAckNak = false;
            this.DataReceived = false;
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            if (referenceData != null && referenceData.Length > 100)
            {
                log.Warn("CreateTCIBillPayment referenceData Length Exceed." + "Id: " + requestId + " , referenceData Length: " + referenceData.Length.ToString());
            }
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.SSPTCIBill));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.set(new ISOField(46, "200"));
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> printItemResultList;
                if (Common.ConvertXmlToPrintResult(additionalData, out printItemResultList))
                {
                    var printRes = Common.CreatePrintMessage(printItemResultList);
                    if (printRes != null)
                        result.set(new ISOField(48, printRes));
                }
                else
                {
                    log.Warn("in CreateTCIBillPayment method : PcStarterPurchase additionalDataProblem." + "Id: " + requestId + " , additionalData: " + additionalData);
                }
            }
        
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            var checkVal = CheckReferenceData(referenceData);
            if (checkVal != null)
            {
                result.set(new ISOField(56, checkVal));
            }
            result.set(new ISOField(60, phoneNumber));
            result.set(new ISOField(61, ((int)billType).ToString()));
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        /// <summary>
        /// Request for the TCIBill processing code with field 46 set to 300.
        /// </summary>
        internal PcPosMsg CreateTCIBillRequest()
        {
            this.WaitForAckNak = false;
            this.DataReceived = false;
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.SSPTCIBill));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.set(new ISOField(46, "300"));
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        /// <summary>
        /// PIN charge request; it has no field 46, only optional print data in 48 and reference
        /// text in 56.
        /// </summary>
        internal PcPosMsg CreatePinCharge(String additionalData, String referenceData)
        {
            this.WaitForAckNak = false;
            this.DataReceived = false;
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            if (referenceData != null && referenceData.Length > 100)
            {
                log.Warn("CreatePinCharge referenceData Length Exceed." + "Id: " + requestId + " , referenceData Length: " + referenceData.Length.ToString());
            }
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENPinCharge));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> printItemResultList;
                if (Common.ConvertXmlToPrintResult(additionalData, out printItemResultList))
                {
                    var printRes = Common.CreatePrintMessage(printItemResultList);
                    if (printRes != null)
                        result.set(new ISOField(48, printRes));
                }
                else
                {
                    log.Warn("in CreatePinCharge PcStarterPurchase additionalDataProblem." + "Id: " + requestId + " , additionalData: " + additionalData);
                }
            }
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            var checkVal = CheckReferenceData(referenceData);
            if (checkVal != null)
            {
                result.set(new ISOField(56, checkVal));
            }
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        /// <summary>
        /// Top-up request with the mobile number in field 60, which TopupCharge has already
        /// checked.
        /// </summary>
        internal PcPosMsg CreateTopupCharge(string mobileNumber, String additionalData, String referenceData)
        {
            this.WaitForAckNak = false;
            this.DataReceived = false;
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            if (referenceData != null && referenceData.Length > 100)
            {
                log.Warn("CreateTopupCharge referenceData Length Exceed." + "Id: " + requestId + " , referenceData Length: " + referenceData.Length.ToString());
            }
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENTopup));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> printItemResultList;
                if (Common.ConvertXmlToPrintResult(additionalData, out printItemResultList))
                {
                    var printRes = Common.CreatePrintMessage(printItemResultList);
                    if (printRes != null)
                        result.set(new ISOField(48, printRes));
                }
                else
                {
                    log.Warn("in CreateTopupCharge PcStarterPurchase additionalDataProblem." + "Id: " + requestId + " , additionalData: " + additionalData);
                }
            }
           
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            var checkVal = CheckReferenceData(referenceData);
            if (checkVal != null)
            {
                result.set(new ISOField(56, checkVal));
            }
            result.set(new ISOField(60, mobileNumber));
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }

        /// <summary>
        /// Used to Prepare a message to PCPOS 
        /// </summary>
        /// <param name="mainAmount">Sum of La;oounts Except Last Item</param>
        /// <param name="amounts">List Of Amounts </param>
        /// <param name="additionalData">Additional Data</param>
        /// <param name="referenceData">Reference Data</param>
        /// <returns></returns>
        internal PcPosMsg CreatePcStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData, string ValidTerminalID = null, string PurchaseID = null, string ReserveData = null, int ReserveFlag = -1, string field63 = null)
        {
            // Builds the PC-side purchase message with field 46 set to 300. Fields 24 and 25
            // depend on SSPpurchaseType and field63: multi mode gives 24=001 and 25=15, otherwise
            // 25=14, and a non-blank field63 later overrides them to 24=002 and 25=16 and replaces
            // any PurchaseID in field 63.
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            log.Info("CreatePcStarterPurchase Called."+ "Id: "+ requestId + " , main amount: " + mainAmount + ", Amounts :"+amounts+", additionalData : " + additionalData + ", referenceData: " + referenceData + ", ValidTerminalID : " + ValidTerminalID + ", PurchaseID: " + PurchaseID + ", ReserveData: " + ReserveData + ", ReserveFlag: " + ReserveFlag + ", field63: " + field63);
            // This builder warns above 150 characters, the limit CheckReferenceData enforces,
            // while the bill and charge builders warn above 100.
            if (referenceData != null && referenceData.Length > 150)
            {
                log.Warn("CreatePcStarterPurchase referenceData Length Exceed." + "Id: " + requestId + " , referenceData Length: " + referenceData.Length.ToString());
            }
            this.WaitForAckNak = false;
            this.DataReceived = false;
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENPurchase));
            result.set(new ISOField(4, mainAmount));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            if (SSPpurchaseType == MultiPurchaseID.MultiPurchadeMID)
            {
                result.set(new ISOField(24, "001"));
            }
            if (SSPpurchaseType == MultiPurchaseID.MultiPurchadeMID)
            {
                result.set(new ISOField(25, "15"));
            }
            else
            {
                result.set(new ISOField(25, "14"));
            }
            // A blank ValidTerminalID leaves field 41 out.
            if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty)
            {
                result.set(new ISOField(41, ValidTerminalID));
            }
            result.set(new ISOField(46, "300"));
            if (!string.IsNullOrEmpty(amounts))
            {
                // The amount list is sent comma-terminated: 1000,2000 goes out as 1000,2000, and a
                // list already ending in a comma is left as it is.
                if (!amounts.EndsWith(",")) amounts += ",";
                result.set(new ISOField(47, amounts));
            }
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> printItemResultList;
                if (Common.ConvertXmlToPrintResult(additionalData, out printItemResultList))
                {
                    var printRes = Common.CreatePrintMessage(printItemResultList);
                    if (printRes != null)
                        result.set(new ISOField(48, printRes));
                }
                else
                {
                    log.Warn("CreatePcStarterPurchase additionalDataProblem."+"Id: " + requestId + " , additionalData: " + additionalData);
                }
            }
            
            
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            var checkVal = CheckReferenceData(referenceData);
            if (checkVal != null)
            {
                result.set(new ISOField(56, checkVal));
            }
            // Field 57 carries this assembly's version string, such as 1.2.0.0.
            var m_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            result.set(new ISOField(57, m_version));
            if (PurchaseID != null && PurchaseID.Trim() != string.Empty)
            {
                result.set(new ISOField(63, PurchaseID));
            }
            // Field 58 is the flag digit followed by the reserve data: flag 1 with ABC gives 1ABC.
            // Any other flag, including the default -1, or empty data leaves it out.
            if ((ReserveFlag == 0 || ReserveFlag == 1) && !string.IsNullOrEmpty(ReserveData))
            {
                string field58 = ReserveFlag + ReserveData;
                result.set(new ISOField(58, field58));
            }

            if (!string.IsNullOrWhiteSpace(field63))
            {
                // These assignments come after fields 24, 25 and 63 were set above, so they
                // override them.
                result.set(new ISOField(24, "002"));
                result.set(new ISOField(25, "16"));
                result.set(new ISOField(63, field63));
            }
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }

        /// <summary>
        /// Used to Prepare a message to PCPOS 
        /// </summary>
        /// <param name="mainAmount">Sum of strings Except Last Item</param>
        /// <param name="amounts">List Of Amounts </param>
        /// <param name="additionalData">Additional Data</param>
        /// <param name="referenceData">Reference Data</param>
        /// <returns></returns>
        internal PcPosMsg CreatePcStarterPurchase_QR(string mainAmount, string amounts, string additionalData, string referenceData, string QRCode, string ValidTerminalID = null, string PurchaseID = null)
        {
            // QR variant of the PC purchase: field 25 is 17, the QR code goes in field 62, and
            // fields 24 and 58 are never set. A failed print-data conversion is dropped here
            // without a warning.
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            log.Info("CreatePcStarterPurchase_QR Called."+"Id: " + requestId + " , main amount: " + mainAmount + ", additionalData : " + additionalData + ", referenceData: " + referenceData + ", ValidTerminalID : " + ValidTerminalID + ", PurchaseID: " + PurchaseID);
            this.WaitForAckNak = false;
            this.DataReceived = false;
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENPurchase));
            result.set(new ISOField(4, mainAmount));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
         
            result.set(new ISOField(25, "17"));
            if (!string.IsNullOrEmpty(ValidTerminalID))
            {
                result.set(new ISOField(41, ValidTerminalID));
            }
            result.set(new ISOField(46, "300"));
            if (!string.IsNullOrEmpty(amounts))
            {
                if (!amounts.EndsWith(",")) amounts += ",";
                result.set(new ISOField(47, amounts));
            }
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> printItemResultList;
                if (Common.ConvertXmlToPrintResult(additionalData, out printItemResultList))
                {
                    var printRes = Common.CreatePrintMessage(printItemResultList);
                    if (printRes != null)
                        result.set(new ISOField(48, printRes));
                }
            }
         
            
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            var checkVal = CheckReferenceData(referenceData);
            if (checkVal != null)
            {
                result.set(new ISOField(56, checkVal));
            }
            var m_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            result.set(new ISOField(57, m_version));
            if (!string.IsNullOrEmpty(QRCode))
            {
                result.set(new ISOField(62, QRCode));
            }
            if (PurchaseID != null && PurchaseID.Trim() != string.Empty)
            {
                result.set(new ISOField(63, PurchaseID));
            }
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }

        /// <summary>
        /// Purchase opening message with no amount; field 46 carries Common.ALDEFENStep1 as in the
        /// payment service request.
        /// </summary>
        internal PcPosMsg CreatePurchaseInit()
        {
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            this.WaitForAckNak = false;
            this.DataReceived = false;
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENPurchase));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.set(new ISOField(46, Common.ALDEFENStep1));
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }

        internal PcPosMsg CreatePosStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData, int purchaseType, string ValidTerminalID = null, string PurchaseID = null, string ReserveData = null, int ReserveFlag = -1, string field63= null)
        {
            // Terminal-side purchase message: like CreatePcStarterPurchase but with field 46 set
            // to 200 and the purchase type in field 55.
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            log.Info("CreatePosStarterPurchase Called."+"Id: " + requestId + " , main amount: " + mainAmount + ", Amounts :" + amounts + ", additionalData : " + additionalData + ", referenceData: " + referenceData + ", ValidTerminalID : " + ValidTerminalID + ", PurchaseID: " + PurchaseID + ", ReserveData: " + ReserveData + ", ReserveFlag: " + ReserveFlag + ", field63: "+ field63);
            this.WaitForAckNak = false;
            this.DataReceived = false;
            if (referenceData != null && referenceData.Length > 150)
            {
                log.Warn("CreatePosStarterPurchase referenceData Length Exceed."+"Id: " + requestId + " , referenceData Length: " + referenceData.Length.ToString());
            }
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENPurchase));
            result.set(new ISOField(4, mainAmount));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            if (SSPpurchaseType == MultiPurchaseID.MultiPurchadeMID)
            {
                result.set(new ISOField(24, "001"));
            }

            if (SSPpurchaseType == MultiPurchaseID.MultiPurchadeMID)
            {
                result.set(new ISOField(25, "15"));
            }
            else
            {
                result.set(new ISOField(25, "14"));
            }
             if (!string.IsNullOrEmpty(ValidTerminalID))
            {
                result.set(new ISOField(41, ValidTerminalID));
            }
            result.set(new ISOField(46, "200"));
            if (!string.IsNullOrEmpty(amounts))
            {
                if (!amounts.EndsWith(",")) amounts += ",";
                result.set(new ISOField(47, amounts));
            }
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> printItemResultList;
                if (Common.ConvertXmlToPrintResult(additionalData, out printItemResultList))
                {
                    var printRes = Common.CreatePrintMessage(printItemResultList);
                    if (printRes != null)
                        result.set(new ISOField(48, printRes));
                }
                else
                {
                    log.Warn("CreatePosStarterPurchase additionalDataProblem."+"Id: " + requestId + " , additionalData: " + additionalData);
                }
            }
            
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            // A negative purchaseType, such as -1, omits field 55; 0 and above are sent as decimal
            // text.
            if (!(purchaseType < 0))
                result.set(new ISOField(55, purchaseType.ToString()));
            var checkVal = CheckReferenceData(referenceData);
            if (checkVal != null)
            {
                result.set(new ISOField(56, checkVal));
            }
            var m_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            result.set(new ISOField(57, m_version));
            if (PurchaseID != null && PurchaseID.Trim() != string.Empty)
            {
                result.set(new ISOField(63, PurchaseID));
            }
            if ((ReserveFlag == 0 || ReserveFlag == 1) && !string.IsNullOrEmpty(ReserveData))
            {
                string field58 = ReserveFlag + ReserveData;
                result.set(new ISOField(58, field58));
            }


            if (!string.IsNullOrWhiteSpace(field63))
            {
                result.set(new ISOField(24, "002"));
                result.set(new ISOField(25, "16"));
                result.set(new ISOField(63, field63));
            }
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }

        internal PcPosMsg CreatePosStarterPurchase_QR(string mainAmount, string amounts, string additionalData, string referenceData, int purchaseType, string QRCode, string ValidTerminalID = null, string PurchaseID = null)
        {
            // QR purchase message for the terminal side; field 25 stays 14 whatever
            // SSPpurchaseType holds.
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            this.WaitForAckNak = false;
            this.DataReceived = false;
            log.Info("CreatePosStarterPurchase_QR Called."+ "Id: " + requestId + " , main amount: " + mainAmount + ", additionalData : " + additionalData + ", referenceData: " + referenceData + ", ValidTerminalID : " + ValidTerminalID + ", PurchaseID: " + PurchaseID);
            if (referenceData != null && referenceData.Length > 150)
            {
                log.Warn("CreatePosStarterPurchase_QR referenceData Length Exceed."+"Id: " + requestId + " , referenceData Length: " + referenceData.Length.ToString());
            }

            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            // Field 3 and field 62 are both set only when QRCode is non-blank.
            if (QRCode != null && QRCode.Trim() != string.Empty)
                result.set(new ISOField(3, Common.SSPQR));
            result.set(new ISOField(4, mainAmount));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            
            result.set(new ISOField(25, "14"));
            if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty)
            {
                result.set(new ISOField(41, ValidTerminalID));
            }
            result.set(new ISOField(46, "200"));
            if (!string.IsNullOrEmpty(amounts))
            {
                if (!amounts.EndsWith(",")) amounts += ",";
                result.set(new ISOField(47, amounts));
            }
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> printItemResultList;
                if (Common.ConvertXmlToPrintResult(additionalData, out printItemResultList))
                {
                    var printRes = Common.CreatePrintMessage(printItemResultList);
                    if (printRes != null)
                        result.set(new ISOField(48, printRes));
                }
                else
                {
                    log.Warn("CreatePosStarterPurchase_QR additionalDataProblem."+"Id: " + requestId + " , additionalData: " + additionalData);
                }
            }
            
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            if (!(purchaseType < 0))
                result.set(new ISOField(55, purchaseType.ToString()));
            var checkVal = CheckReferenceData(referenceData);
            if (checkVal != null)
            {
                result.set(new ISOField(56, checkVal));
            }
            var m_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            result.set(new ISOField(57, m_version));
            if (QRCode != null && QRCode.Trim() != string.Empty)
            {
                result.set(new ISOField(62, QRCode));
            }
            if (PurchaseID != null && PurchaseID.Trim() != string.Empty)
            {
                result.set(new ISOField(63, PurchaseID));
            }
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        internal PcPosMsg CreatePaymentServiceSendAmount(string mainAmount, string amounts, string additionalData, string referenceData)
        {
            // Second step of the payment service exchange, carrying the amount in field 4 and the
            // comma-terminated amount list in field 47, with field 46 set to 200.
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            log.Info("CreatePaymentServiceSendAmount Called."+"Id: " + requestId + " , main amount: " + mainAmount + ", additionalData : " + additionalData + ", referenceData: " + referenceData);
            this.WaitForAckNak = false;
            this.DataReceived = false;
            if (referenceData != null && referenceData.Length > 100)
            {
                log.Warn("CreatePaymentServiceSendAmount referenceData Length Exceed."+"Id: " + requestId + " , referenceData Length: " + referenceData.Length.ToString());
            }
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENPaymentService));
            result.set(new ISOField(4, mainAmount));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.set(new ISOField(46, "200"));
            if (!string.IsNullOrEmpty(amounts))
            {
                if (!amounts.EndsWith(",")) amounts += ",";
                result.set(new ISOField(47, amounts));
            }
            if (!string.IsNullOrEmpty(additionalData))
            {
                List<PrintItemResult> printItemResultList;
                if (Common.ConvertXmlToPrintResult(additionalData, out printItemResultList))
                {
                    var printRes = Common.CreatePrintMessage(printItemResultList);
                    if (printRes != null)
                        result.set(new ISOField(48, printRes));
                }
                else
                {
                    log.Warn("CreatePaymentServiceSendAmount additionalDataProblem."+"Id: " + requestId + " , additionalData: " + additionalData);
                }
            }
            
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            var checkVal = CheckReferenceData(referenceData);
            if (checkVal != null)
            {
                result.set(new ISOField(56, checkVal));
            }
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        /// <summary>
        /// Used To Prepare Message for Report
        /// </summary>
        /// <param name="reportAction">List or Sum</param>
        /// <param name="reportFilterType">Report By Date or By Serial Number</param>
        /// <param name="reportFromDate">From Date</param>
        /// <param name="reportToDate">To Date</param>
        /// <param name="serialId">Serial Id</param>
        /// <param name="terminalPin">Terminal Pin</param>
        /// <returns></returns>
        internal PcPosMsg CreateGetReport(ReportAction reportAction, ReportFilterType reportFilterType, string reportFromDate, string reportToDate, string serialId, string terminalPin, string fromTime, string toTime)
        {
            // Report request. Field 48 is 200 for ReportAction.Sum and 100 for any other action;
            // field 57 is one less than the action's integer value; field 58 selects the filter
            // (100 by date, 200 by serial, 300 by time), with filter values in 59 and 60 and, for
            // time filtering, the from-date in 62.
            this.WaitForAckNak = false;
            this.DataReceived = false;
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            // The terminal PIN is never written to the log, only **** when one is given.
            log.Info("CreateGetReport Called."+"Id: " + requestId + " ,ReportAction: " + reportAction.ToString() + ", reportFilterType : " + reportFilterType.ToString() + ", reportFromDate: " + reportFromDate + ", reportToDate : " + reportToDate + ", serialId: " + serialId + ", terminalPin: " + (string.IsNullOrEmpty(terminalPin) ? "" : "****") + ", fromTime: " + fromTime + ", toTime: " + toTime);
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENReport));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            if (reportAction != ReportAction.Sum)
                result.set(new ISOField(48, "100"));
            else if (reportAction == ReportAction.Sum)
                result.set(new ISOField(48, "200"));
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            result.set(new ISOField(57, ((int)reportAction - 1).ToString()));
            if (reportFilterType == ReportFilterType.ByDate)
            {
                result.set(new ISOField(58, "100"));
                result.set(new ISOField(59, reportFromDate.Trim()));
                result.set(new ISOField(60, reportToDate.Trim()));
            }
            else if (reportFilterType == ReportFilterType.BySerial)
            {
                result.set(new ISOField(58, "200"));
                result.set(new ISOField(59, serialId));
            }
            else if (reportFilterType == ReportFilterType.ByTime)
            {
                result.set(new ISOField(58, "300"));
                result.set(new ISOField(59, fromTime.Trim()));
                result.set(new ISOField(60, toTime.Trim()));
                result.set(new ISOField(62, reportFromDate));
            }
            // Field 61 carries the terminal PIN only when one is given.
            if (!string.IsNullOrEmpty(terminalPin))
                result.set(new ISOField(61, terminalPin));
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
        /// <summary>
        /// Inquiry request; rrnBuff goes into field 48 unchanged when it is non-empty.
        /// </summary>
        internal PcPosMsg CreateTransactionInquery(string rrnBuff)
        {
            this.WaitForAckNak = false;
            this.DataReceived = false;
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENTransactionIquery));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            if (!string.IsNullOrEmpty(rrnBuff))
                result.set(new ISOField(48, rrnBuff));
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }
         /// <summary>
         /// Reprint request for the last receipt, with only the common fields and currency.
         /// </summary>
         internal PcPosMsg CreateLastRecieptPrint()
        {
            this.WaitForAckNak = false;
            this.DataReceived = false;
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENPrintLastReciept));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }

        /// <summary>
        /// Request for the list of operations the terminal allows.
        /// </summary>
        internal PcPosMsg CreateAuthorizedOperations()
        {
            this.WaitForAckNak = false;
            this.DataReceived = false;
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENAuthOp));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }

        #region Connection Test Message

        /// <summary>
        /// Echo request with only the common fields and currency.
        /// </summary>
        internal PcPosMsg CreateConnectionTest()
        {
            this.WaitForAckNak = false;
            this.DataReceived = false;
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENConnection));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }


        #endregion

        /// <summary>
        /// Terminal id request; unlike the other request builders it does not read
        /// ALDEFENPosResult.
        /// </summary>
        internal PcPosMsg CreateTerminalIDMessage()
        {
            this.WaitForAckNak = false;
            this.DataReceived = false;
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.ALDEFENGetTerminalID));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            result.set(new ISOField(49, Common.ALDEFENCurrency));
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }

        // Transactions
        internal PosResult GetBillProperties(string billIds, string paymentIds)
        {
            // Works out bill properties locally, without contacting the terminal, and returns a
            // new PosResult rather than ALDEFENPosResult. Ids rejected by Common.ValidatePaymentId
            // give code 04 with its description; accepted ids fill BillType and BillAmount from
            // the Common helpers.
            PosResult aldefenPosResult = new PosResult();
            if (string.IsNullOrEmpty(Common.ValidatePaymentId(billIds, paymentIds)))
            {
                aldefenPosResult.ResponseCode = "04";
                aldefenPosResult.ResponseDescription = Common.GetResponseMessage(this._language, aldefenPosResult.ResponseCode);
                return aldefenPosResult;
            }
            string billType = Common.GetBillType(billIds);
            string billAmount = Common.GetBillAmount(paymentIds);
            aldefenPosResult.BillAmount = billAmount;
            aldefenPosResult.BillType = billType;
            return aldefenPosResult;
        }

        internal PosResult GetGenerateBill()
        {
            // Generates a bill id and payment id locally from random digits, without contacting
            // the terminal. Random.Next(1, 10) gives digits 1 to 9, and each check digit takes a
            // weighted sum modulo 11, using 0 for remainders 0 and 1 and 11 minus the remainder
            // otherwise.
            PosResult result = new PosResult();
            Random random = new Random();

            var x1 = random.Next(1, 10);
            var x2 = random.Next(1, 10);
            var x3 = random.Next(1, 10);
            var x4 = random.Next(1, 10);
            var x5 = random.Next(1, 10);
            var x6 = random.Next(1, 10);
            var x7 = random.Next(1, 10);
            var x8 = random.Next(1, 10);
            var _x8 = random.Next(1, 10);
            var _x9 = random.Next(1, 10);
            var _x10 = random.Next(1, 10);
            var y1 = random.Next(1, 7);
            // Worked example with every digit 1: 7+6+5+4+3+2+7+6 is 40, plus 36 gives 76; 76 mod
            // 11 is 10, so the check digit is 11 - 10 = 1.
            var BillIdWithoutVerify = x1 * 7 + x2 * 6 + x3 * 5 + x4 * 4 + x5 * 3 + x6 * 2 + x7 * 7 + x8 * 6 + 24 + 6 + 6; //24 office code; 6 company code
            int var0_9CheckBillCode = BillIdWithoutVerify % 11;
            if (var0_9CheckBillCode == 0 || var0_9CheckBillCode == 1)
                var0_9CheckBillCode = 0;
            else
            { var0_9CheckBillCode = 11 - var0_9CheckBillCode; }
            // The bill id is 13 characters: eight random digits, 062, 3 and the check digit; with
            // all ones it is 1111111106231.
            string first8Digit = x1.ToString() + x2.ToString() + x3.ToString() + x4.ToString() + x5.ToString() + x6.ToString() + x7.ToString() + x8.ToString();
            string serviceTypeDigit = "062";
            string orginationBankDigit = "3";

            string payCheckCode = var0_9CheckBillCode.ToString();
            int x9 = random.Next(1, 10);
            int x10 = random.Next(0, 2);
            int x11 = random.Next(1, 10);
            int var1_10CheckPayCode_rem = 11;

            // The remainder is fixed at 11, and 11 mod 11 is 0, so this check digit is always 0.
            int var1_10CheckPayCode = var1_10CheckPayCode_rem % 11;

            if (var1_10CheckPayCode == 0 || var1_10CheckPayCode == 1)
                var1_10CheckPayCode = 0;
            else
                var1_10CheckPayCode = 11 - var1_10CheckPayCode;

            // Continuing the all-ones example: 76, plus 1 times 7, plus 6, 5 and 3, plus 0 times 2
            // gives 97; 97 mod 11 is 9, so the last check digit is 2.
            int payIdWithoutVerify = x1 * 7 + x2 * 6 + x3 * 5 + x4 * 4 + x5 * 3 + x6 * 2 + x7 * 7 + x8 * 6 + 24 + 6 + 6 + var0_9CheckBillCode * 7 + 6 /*ServiceCodeItem*/ + 5 + 3 + var1_10CheckPayCode * 2;
            int var0_9CheckPayCode = payIdWithoutVerify % 11;

            if (var0_9CheckPayCode == 0 || var0_9CheckPayCode == 1)
                var0_9CheckPayCode = 0;
            else
                var0_9CheckPayCode = 11 - var0_9CheckPayCode;

            string origPayOriginationBank = "1";
            string rowNumber = "1";
            string amountTypeCode = "01";

            string var1_10NumberPayCode = var1_10CheckPayCode.ToString();
            string var0_9NumberPayCode = var0_9CheckPayCode.ToString();

            string billId = first8Digit + serviceTypeDigit + orginationBankDigit + payCheckCode;
            // The payment id is six characters; the all-ones example gives 110102.
            string payId = origPayOriginationBank + rowNumber + amountTypeCode + var1_10NumberPayCode + var0_9NumberPayCode;

            result.BillId = billId;
            result.PayId = payId;
            return result;
        }

        internal PosResult PaymentServiceRequest()
        {
            // Opens a payment service exchange. TransactionInitialization is asked for CardSwiped,
            // which takes effect only if the state is Start; a setup failure raises code 03.
            this.ALDEFENTransactionType = TransactionType.PaymentService;
            if (!this.TransactionInitialization(MsgState.CardSwiped))
                return this.ALDEFENRaiseError("03");
            // Create & Send First Message
            // Create Pcpos message
            PcPosMsg posMsg = this.CreatePaymentServiceRequest();

            // Send It if channel available
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                // A send failure returns at once with the exception text as the description,
                // without waiting or ending the transaction.
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            // MultiStepTransaction is true, so EndOfTransaction is not called: the state and
            // connection stay open for PaymentServiceSendAmount.
            this.DoSyncOperation(true, true);
            return this.ALDEFENPosResult;
        }
        internal PosResult PaymentServiceSendAmount(string mainAmount, string amounts, string additionalData, string referenceData)
        {
            // Sends the amount step of a payment service exchange once the amounts check out.
            this.ALDEFENTransactionType = TransactionType.PaymentService;
            if (string.IsNullOrEmpty(mainAmount)) return this.ALDEFENRaiseError("04");


            long amount;
            try
            {

                amount = long.Parse(mainAmount);
                if (amount < Common.MinimumAmount)
                    return this.ALDEFENRaiseError("02");

                if (!string.IsNullOrEmpty(amounts))
                {
                    // Items are summed up to one equal to |, and empty items count as 0:
                    // 1000,,2000,|,500 sums to 3000 and ignores 500. The sum must equal mainAmount
                    // exactly, and any non-numeric item or overflow ends in code 04 through the
                    // catch.
                    string[] splitAmounts = amounts.Split(',');
                    long amountListSum = 0;
                    for (int i = 0; i < splitAmounts.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(splitAmounts[i]) && splitAmounts[i].CompareTo("|") == 0)
                        {
                            break;
                        }
                        amountListSum += long.Parse(string.IsNullOrEmpty(splitAmounts[i]) ? "0" : splitAmounts[i]);
                    }
                    if (amountListSum != amount)
                        return this.ALDEFENRaiseError("04");
                    if (amountListSum < Common.MinimumAmount)
                        return this.ALDEFENRaiseError("02");
                }

            }
            catch (Exception)
            {
                return this.ALDEFENRaiseError("04");
            }
            // An End state from the earlier step is reset to Start so TransactionInitialization
            // can move it to ResultReceived.
            if (this.ALDEFENMsgState == MsgState.End)
                this.ALDEFENMsgState = MsgState.Start;

            // Here a setup failure returns null without raising an error.
            if (!this.TransactionInitialization(MsgState.ResultReceived))
                return null;
            PcPosMsg posMsg = this.CreatePaymentServiceSendAmount(mainAmount, amounts, additionalData, referenceData);
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            return this.ALDEFENPosResult;
        }
        internal PosResult Balance()
        {
            this.ALDEFENTransactionType = TransactionType.Balance;
            if (!this.TransactionInitialization(MsgState.CardSwiped))
                return this.ALDEFENRaiseError("03");

            PcPosMsg posMsg = this.CreateBalance();
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            return this.ALDEFENPosResult;
        }
        internal PosResult Inquiry(string rrnBuff)
        {
            // Transaction inquiry. It skips TransactionInitialization: it returns null without a
            // channel, connects a network channel itself without checking the result, and forces
            // the state to ResultReceived so the reply is captured as the final message.
            this.ALDEFENTransactionType = TransactionType.Inquiry;
            if (this.Channel == null)
                return null;
            if (this.ALDEFENMediaType == MediaType.Network && !this.Channel.isConnected())
                this.Channel.connect();
            this.ALDEFENMsgState = MsgState.ResultReceived;
            PcPosMsg posMsg = this.CreateTransactionInquery(rrnBuff);
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            return this.ALDEFENPosResult;
        }

         internal PosResult printLastReciept()
        {
            // Reprint of the last receipt, set up the same way as Inquiry.
            this.ALDEFENTransactionType = TransactionType.printLastReciept;
            if (this.Channel == null)
                return null;
            if (this.ALDEFENMediaType == MediaType.Network && !this.Channel.isConnected())
                this.Channel.connect();
            this.ALDEFENMsgState = MsgState.ResultReceived;
            PcPosMsg posMsg = this.CreateLastRecieptPrint();
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            return this.ALDEFENPosResult;
        }

        internal PosResult WaitForResult()
        {
            // Waits for a result without sending anything: it clears the flags, waits through
            // Wait_For_Result without ending the transaction, and pauses 200 ms before returning
            // ALDEFENPosResult.
            this.WaitForAckNak = false;
            this.DataReceived = false;
            this.Wait_For_Result(false);
            System.Threading.Thread.Sleep(200);
            return this.ALDEFENPosResult;
        }

        internal PosResult PosStarterPurchaseInit()
        {
            // Sends the purchase opening message and waits, but closeConnection is false, so the
            // exchange is not ended and the state and connection remain for a following step.
            this.ALDEFENTransactionType = TransactionType.Purchase;
            if (!this.TransactionInitialization(MsgState.CardSwiped))
                return this.ALDEFENRaiseError("03");

            PcPosMsg posMsg = this.CreatePurchaseInit();
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(false, false);
            System.Threading.Thread.Sleep(200);
            return this.ALDEFENPosResult;
        }

        private int CheckPurchaseID(String content)
        {
            // Checks a multi-entry PurchaseID of the form id:number:more;id:number:more. Each
            // entry needs at least three colon parts (-12) with a second part that parses as a
            // long (-14), and only the first entry's id must be exactly 30 characters (-13).
            // Returns 0 when every entry passes; with a 30-character id X, X:1500:a;B:200:b gives
            // 0.
            bool res = false;
            String strItem = content;
            char[] delSDigit = { ';' };
            char[] delODigit = { ':' };
            long longVal;
            string s = string.Empty;
            int i = 0;
            int value = 0;
            int errOutputResult = 0;

            string[] itemStr = content.Split(delSDigit, StringSplitOptions.RemoveEmptyEntries);
            if (itemStr == null) return -1;
            for (i = 0; i < itemStr.Length; i++)
            {
                string[] itemStrOutput = itemStr[i].Split(delODigit, StringSplitOptions.RemoveEmptyEntries);
                if (itemStrOutput == null) return -11;
                if (itemStrOutput.Length < 3) return -12;

                if (i == 0)
                    if (itemStrOutput[0].Length != 30)
                        return -13;
                res = long.TryParse(itemStrOutput[1], out longVal);
                if (!res) return -14;
            }
            return 0;
        }

        internal PosResult PosStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData, int purchaseType, string ValidTerminalID = null, string PurchaseID = null, string ReserveData = null, int ReserveFlag = -1, string Amount_Iban = null, long totalAmount = -1)
        {
            // Terminal-side purchase. A PurchaseID over 30 characters selects multi mode and must
            // split on ; into at least two pieces (else code 12) and pass CheckPurchaseID (else
            // 04); a shorter non-empty one selects PurchaseMD.
            int i = 0;
            string field63 = string.Empty;
            this.ALDEFENTransactionType = TransactionType.Purchase;

            if (!string.IsNullOrEmpty(PurchaseID))
            {
                if (PurchaseID.Length > 30)
                {
                    this.SSPpurchaseType = MultiPurchaseID.MultiPurchadeMID;
                    string[] itemStr = PurchaseID.Split(';');
                    int purchaseIdCount = itemStr.Count();
                    if (purchaseIdCount - 1 < 1)
                    {
                        return ALDEFENRaiseError("12");
                    }
                    i = CheckPurchaseID(PurchaseID);
                    if (i != 0)
                    {
                        return ALDEFENRaiseError("04");
                    }
                }
                else
                {
                    this.SSPpurchaseType = MultiPurchaseID.PurchaseMD;
                }
            }

            // mainAmount must parse as a long of at least Common.MinimumAmount, or the error is 04
            // or 02.
            if (string.IsNullOrEmpty(mainAmount))
            {
                log.Error("main amount is wrong in PosStarterPurchase");
                return this.ALDEFENRaiseError("04");
            }
            try
            {
                long amount = long.Parse(mainAmount);
                if (amount < Common.MinimumAmount)
                {
                    log.Error("minimum amount is wrong in PosStarterPurchase");
                    return this.ALDEFENRaiseError("02");
                }

                // Every comma item must parse, so 1000,,2000 fails with 04 here, and the items
                // must sum exactly to mainAmount: 1000,2000 needs mainAmount 3000.
                if (!string.IsNullOrEmpty(amounts))
                {
                    string[] splitAmounts = amounts.Split(',');
                    long amountListSum = 0;
                    for (i = 0; i < splitAmounts.Length; i++)
                    {
                        amountListSum += long.Parse(splitAmounts[i]);
                    }
                    if (amountListSum != amount)
                    {
                        log.Error("total amount is wrong in PosStarterPurchase");
                        return this.ALDEFENRaiseError("04");
                    }
                    if (amountListSum < Common.MinimumAmount)
                        return this.ALDEFENRaiseError("02");
                }
            }
            catch (Exception ex)
            {
                log.Error("exception occured in PosStarterPurchase = " + ex.Message);
                return this.ALDEFENRaiseError("04");
            }
            // An End state left by an earlier step is reset so TransactionInitialization can set
            // ResultReceived.
            if (this.ALDEFENMsgState == MsgState.End)
                this.ALDEFENMsgState = MsgState.Start;
            if (!this.TransactionInitialization(MsgState.ResultReceived))
                return null;
            // A non-blank ValidTerminalID must parse as an int and be at most 8 characters:
            // 12345678 passes, while 123456789 and 12AB fail with code 71. This check comes after
            // TransactionInitialization has set the state and connected.
            bool res = int.TryParse(ValidTerminalID, out int terminalNumber);
            if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty && (!res || ValidTerminalID.Length > 8))
            {
                log.Error("terminal number is wrong in PosStarterPurchase");
                this.ALDEFENRaiseError("71");
                return null;
            }
            // An Amount_Iban list is checked against totalAmount and, when valid, produces
            // field63; a nonzero check result is raised as its own code, such as 104.
            if (!string.IsNullOrEmpty(Amount_Iban))
            {
                int responseCode = -1;
                responseCode = amountIBanValidityCheck(Amount_Iban, totalAmount, ref field63);
                if (responseCode != 0)
                {
                    log.Error("Amount_Iban is wrong in PosStarterPurchase");
                    this.ALDEFENRaiseError(responseCode.ToString());
                    return null;
                }
            }
            PcPosMsg posMsg = this.CreatePosStarterPurchase(mainAmount, amounts, additionalData, referenceData, purchaseType, ValidTerminalID, PurchaseID, ReserveData, ReserveFlag, field63);
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                log.Error("exception occured in sending in PosStarterPurchase = " + ex.Message);
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            // The result is logged only when it carries a terminal id.
            this.DoSyncOperation(true, false);
            if (!string.IsNullOrEmpty(this.ALDEFENPosResult.TerminalId))
            {
                log.Info("PosStarterPurchase is : " + this.ALDEFENPosResult.ToString());
            }
            return this.ALDEFENPosResult;
        }

        internal PosResult PosStarterPurchase_QR(string mainAmount, string amounts, string additionalData, string referenceData, int purchaseType, string QRCode, string ValidTerminalID = null, string PurchaseID = null)
        {
            // Terminal-side QR purchase with the same amount and terminal checks as
            // PosStarterPurchase, but no PurchaseID, reserve or Amount_Iban handling.
            this.ALDEFENTransactionType = TransactionType.Purchase;
            if (string.IsNullOrEmpty(mainAmount)) return this.ALDEFENRaiseError("04");
            try
            {
                long amount = long.Parse(mainAmount);
                if (amount < Common.MinimumAmount)
                    return this.ALDEFENRaiseError("02");

                if (!string.IsNullOrEmpty(amounts))
                {
                    string[] splitAmounts = amounts.Split(',');
                    long amountListSum = 0;
                    for (int i = 0; i < splitAmounts.Length; i++)
                    {
                        amountListSum += long.Parse(splitAmounts[i]);
                    }
                    if (amountListSum != amount)
                        return this.ALDEFENRaiseError("04");
                    if (amountListSum < Common.MinimumAmount)
                        return this.ALDEFENRaiseError("02");
                }
            }
            catch (Exception)
            {
                return this.ALDEFENRaiseError("04");
            }
            if (this.ALDEFENMsgState == MsgState.End)
                this.ALDEFENMsgState = MsgState.Start;
            if (!this.TransactionInitialization(MsgState.ResultReceived))
                return null;
            bool res = int.TryParse(ValidTerminalID, out int terminalNumber);
            if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty && (!res || ValidTerminalID.Length > 8))
            {
                this.ALDEFENRaiseError("71");
                return null;
            }
            PcPosMsg posMsg = this.CreatePosStarterPurchase_QR(mainAmount, amounts, additionalData, referenceData, purchaseType, QRCode, ValidTerminalID, PurchaseID);
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            return this.ALDEFENPosResult;
        }

        private long calcSum(string amounts, int type, ref int validity)
        {
            // Sums a comma-separated amount list and reports validity through the ref argument.
            // Every item, including an empty one from a trailing comma, must parse as a long, else
            // validity and the return are -2. Type 0 allows at most 9 items and other types 10,
            // else -1; for type 2, 100,200,300 returns 600 with validity 0. An exception returns
            // -1 without setting validity.
            try
            {
                char[] delSDigit = { ',' };
                char[] separator = { ',' };

                string[] itemStr = amounts.Split(delSDigit, StringSplitOptions.RemoveEmptyEntries);

                string[] outputStr = amounts.Split(separator);

                string s = null;
                long sum4Valid = 0;
                for (int i = 0, j = 0; j < outputStr.Length; j++)
                {
                    long value = 0;
                    s = outputStr[j];

                    long longVal;
                    bool isNumber = long.TryParse(s, out longVal);
                    if (isNumber)
                    {
                        // i counts items already added, so i > 8 is reached on the tenth item; for
                        // types other than 0 only the eleventh item (i > 9) fails.
                        if (i > 8)
                        {
                            if (type != 0 && i > 9)
                            {
                                validity = -1;
                                return -1;
                            }
                            else if (type == 0)
                            {
                                validity = -1;
                                return -1;
                            }
                        }
                        value = Convert.ToInt64(s);

                        sum4Valid = sum4Valid + value;

                        i++;
                    }
                    else
                    {
                        validity = -2;
                        return -2;
                    }
                }
                validity = 0;
                return sum4Valid;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        private int CheckAmountIban(String content, ref string amounts, ref string field63)
        {
            // Parses amount,value entries separated by ; into a comma amount list and the field63
            // text. More than 10 entries gives -2, an entry with fewer than two comma parts -12,
            // and a non-numeric amount -13. For 1000,X1;2000,X2 the results are amounts 1000,2000
            // and field63 0:1000:X1;0:2000:X2, appended to whatever the ref strings held.
            int i = 0;
            String strItem = content;
            char[] delSDigit = { ';' };
            char[] delODigit = { ',' };
            bool errInput;
            bool res;
            string[] itemStr = content.Split(delSDigit, StringSplitOptions.RemoveEmptyEntries);

            if (itemStr == null) return -1;
            if (itemStr.Length > 10) return -2;

            for (i = 0; i < itemStr.Length; i++)
            {
                string[] itemStrOutput = itemStr[i].Split(delODigit, StringSplitOptions.RemoveEmptyEntries);

                if (itemStrOutput == null) return -11;
                if (itemStrOutput.Length < 2) return -12;

                long longVal;
                res = long.TryParse(itemStrOutput[0], out longVal);
                if (!res) return -13;

                amounts = amounts + itemStrOutput[0] + ",";
                field63 = field63 + "0:" + itemStrOutput[0] + ":" + itemStrOutput[1] + ";";
            }

            // Drops the trailing comma and semicolon that the loop added after the last entry.
            amounts = amounts.Substring(0, amounts.Length - 1);
            field63 = field63.Substring(0, field63.Length - 1);

            return 0;
        }
        private int amountIBanValidityCheck(string AmountIBan, long totalAmount, ref string field63)
        {
            // Maps CheckAmountIban and calcSum results to response codes: -1, -11 or -12 give 100,
            // -2 gives 101, -13 gives 102. calcSum with type 2 (up to 10 amounts) then gives 103
            // for too many items and 102 for a non-numeric one. The sum must equal totalAmount or
            // the code is 104, so with the default totalAmount of -1 a list summing to 3000 gives
            // 104. Returns 0 when every check passes.
            string amounts = string.Empty;
            int checkResult = 0;

            checkResult = CheckAmountIban(AmountIBan, ref amounts, ref field63);

          
            {
                switch (checkResult)
                {
                    case -1:
                        return 100;
                    case -2:
                        return 101;
                    case -12:
                    case -11:
                        return 100;
                    case -13:
                        return 102;
                }
            }

           
           

            {
                int sumValidity = 0;
                long amountsSum = calcSum(amounts, 2, ref sumValidity);
                if (sumValidity != 0)
                {
                    switch (sumValidity)
                    {
                        case -1:
                            return 103;
                        case -2:
                            return 102;
                    }
                }
                if (amountsSum != totalAmount)
                {

                    return 104;
                }
            }
            return 0;
        }
        /// <summary>
        /// PcStarterPurchase
        /// </summary>
        /// <param name="mainAmount">Sum of strings Except Last Item</param>
        /// <param name="amounts">List Of Amounts </param>
        /// <param name="additionalData">Additional Data</param>
        /// <param name="referenceData">Reference Data</param>
        /// <returns></returns>
        internal PosResult PcStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData, string ValidTerminalID = null, string PurchaseID = null, string ReserveData = null, int ReserveFlag = -1, string Amount_Iban = null, long totalAmount = -1)
        {
            // PC-side purchase. PurchaseID handling matches PosStarterPurchase, but the comma-sum
            // check on amounts applies only when no Sheba entries are loaded, and an End state is
            // not reset before setup.
            int i = 0;
            string field63 = string.Empty;
            this.ALDEFENTransactionType = TransactionType.Purchase;
            if (!string.IsNullOrEmpty(PurchaseID))
            {
                if (PurchaseID.Length > 30)
                {
                    this.SSPpurchaseType = MultiPurchaseID.MultiPurchadeMID;
                    string[] itemStr = PurchaseID.Split(';');
                    int purchaseIdCount = itemStr.Count();
                    if (purchaseIdCount - 1 < 1)
                    {
                        return ALDEFENRaiseError("12");
                    }
                    i = CheckPurchaseID(PurchaseID);
                    if (i != 0)
                    {
                        return ALDEFENRaiseError("04");
                    }
                }
                else
                {
                    this.SSPpurchaseType = MultiPurchaseID.PurchaseMD;
                }
            }
            if (string.IsNullOrEmpty(mainAmount))
            {
                log.Error("main amount is null in PcStarterPurchase");
                return this.ALDEFENRaiseError("04");
            }
            try
            {
                long amount = long.Parse(mainAmount);
                if (amount < Common.MinimumAmount)
                {
                    log.Error("minimum amount not acepted in PcStarterPurchase");
                    return this.ALDEFENRaiseError("02");
                }

                if (!string.IsNullOrEmpty(amounts) && ShebaRepository.Count <= 0)
                {
                    string[] splitAmounts = amounts.Split(',');
                    long amountListSum = 0;
                    for (i = 0; i < splitAmounts.Length; i++)
                    {
                        amountListSum += long.Parse(splitAmounts[i]);
                    }
                    if (amountListSum != amount)
                    {
                        log.Error("total amount is wrong in PcStarterPurchase");
                        return this.ALDEFENRaiseError("04");
                    }
                    if (amountListSum < Common.MinimumAmount)
                        return this.ALDEFENRaiseError("02");
                }
            }
            catch (Exception)
            {
                log.Error("ALDEFEN Error in exception PcStarterPurchase");
                return this.ALDEFENRaiseError("04");
            }
            if (!this.TransactionInitialization(MsgState.ResultReceived))
                return null;

            bool res = int.TryParse(ValidTerminalID, out int terminalNumber);
            if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty && (!res || ValidTerminalID.Length > 8))
            {
                log.Error("Terminal Number is wrong in PcStarterPurchase");
                this.ALDEFENRaiseError("71");
                return null;
            }
            //< Shebas >
            if (!string.IsNullOrEmpty(amounts) && ShebaRepository.Count > 0)
            {
                // With Sheba entries loaded, amounts is value;amount;value;amount. Each value is
                // looked up in ShebaRepository and its amount placed at that entry's index, with 0
                // elsewhere: for entries 0=S0 and 1=S1, S1;500;S0;300 with mainAmount 800 becomes
                // 300,500. An unknown value, an odd item count, an index at or above the entry
                // count, a non-numeric amount or two entries with the same value end in code 73; a
                // total other than mainAmount gives 04.
                try
                {
                    long amountItems = 0;
                    long amountTotal = long.Parse(mainAmount);
                    string[] amountsList = amounts.Split(';');
                    Dictionary<string, string> newamnt = new Dictionary<string, string>();
                    int encAmntCount = amountsList.Length / 2;
                    string[] amntList = new string[ShebaRepository.Count];
                    for (int u = 0; u < amntList.Length; u++)
                        amntList[u] = "0";
                    for (int itemIndex = 0; itemIndex < amountsList.Length; itemIndex += 2)
                    {

                        // SingleOrDefault yields a default pair with a null Value when nothing
                        // matches, which the check below detects.
                        var itemKVP = ShebaRepository.Where(x => x.Value.CompareTo(amountsList[itemIndex]) == 0).SingleOrDefault();
                        if (itemKVP.Value == null || itemKVP.Value == string.Empty)
                        {
                            this.ALDEFENRaiseError("73");
                            return null;
                        }

                        amountItems += long.Parse(amountsList[itemIndex + 1]);

                        amntList[itemKVP.Key] = amountsList[itemIndex + 1];
                    }
                    // The rebuilt list has one item per Sheba entry in index order and replaces
                    // amounts for field 47.
                    amounts = string.Join(",", amntList);
                    if (amountItems != amountTotal)
                    {
                        return ALDEFENRaiseError("04");
                    }
                }
                catch (Exception)
                {
                    ALDEFENRaiseError("73");
                    return null;
                }


            }
            //</ Shebas >
            if (ReserveFlag != -1 && !(ReserveFlag == 0 || ReserveFlag == 1))
            {
                // ReserveFlag must be -1, 0 or 1; anything else raises code -1.
                log.Error("reserve flag is wrong in PcStarterPurchase");
                ALDEFENRaiseError("-1");
                return null;
            }
            if (!string.IsNullOrEmpty(Amount_Iban))
            {
                // Same Amount_Iban check as in PosStarterPurchase, filling field63 for the
                // builder.
                int responseCode = -1;
                responseCode = amountIBanValidityCheck(Amount_Iban, totalAmount, ref field63);
                if (responseCode != 0)
                {
                    log.Error("Amount_Iban is wrong in PcStarterPurchase");
                    this.ALDEFENRaiseError(responseCode.ToString());
                    return null;
                }

            }

            PcPosMsg posMsg = this.CreatePcStarterPurchase(mainAmount, amounts, additionalData, referenceData, ValidTerminalID, PurchaseID, ReserveData, ReserveFlag, field63);
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                log.Error("exception occured in sending message in PcStarterPurchase = " + ex.Message);
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            if (!string.IsNullOrEmpty(this.ALDEFENPosResult.TerminalId))
            {
                log.Warn("PcStarterPurchase is : " + this.ALDEFENPosResult.ToString());
            }
            return this.ALDEFENPosResult;
        }

        internal PosResult PcStarterinquery_QR(string QRCode)
        {
            // QR inquiry exchange using CreatePcStarterPurchase_Inquery_QR and the standard wait.
            this.ALDEFENTransactionType = TransactionType.QRInqueryTransaction;
            if (!this.TransactionInitialization(MsgState.ResultReceived))
                return null;
            PcPosMsg posMsg = this.CreatePcStarterPurchase_Inquery_QR(QRCode);
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            return this.ALDEFENPosResult;
        }


        internal PcPosMsg CreatePcStarterPurchase_Inquery_QR(string QRCode)
        {
            // Builds the QR inquiry message. The amount, terminal and other locals are empty
            // strings, so field 4 is set to an empty value and field 41 is never set; only the QR
            // code varies between calls.
            var requestId = this.ALDEFENPosResult == null ? "" : this.ALDEFENPosResult.Id.ToString();
            string mainAmount = string.Empty;
            string amounts = string.Empty;
            string additionalData = string.Empty;
            string referenceData = string.Empty;
            string ValidTerminalID = string.Empty;
            string PurchaseID = string.Empty;
            this.WaitForAckNak = false;
            this.DataReceived = false;
            this.ALDEFENTransactionType = TransactionType.QRInqueryTransaction;
            PcPosMsg result = new PcPosMsg(Common.ALDEFENMti);
            result.set(new ISOField(3, Common.SSPQRInquery));
            result.set(new ISOField(4, mainAmount));
            result.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            result.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            result.set(new ISOField(25, "14"));
            if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty)
            {
                result.set(new ISOField(41, ValidTerminalID));
            }
            result.set(new ISOField(46, "300"));

            result.set(new ISOField(49, Common.ALDEFENCurrency));

            if (QRCode != null && QRCode.Trim() != string.Empty)
            {
                result.set(new ISOField(62, QRCode));
            }
            result.setPackager(this.Pack);
            byte[] input = result.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            result.set(new ISOBinaryField(64, mac));
            result.setHeader(new byte[0]);
            return result;
        }

        internal PosResult PcStarterinquery_QR_1(string QRCode)
        {
            // QR inquiry with the message built inline: fields 3, 12, 13, 25, 49 and, when
            // non-blank, the QR code in 62, without fields 4, 41 or 46. It does not clear
            // WaitForAckNak or DataReceived before sending, as the builders do.
            string mainAmount = string.Empty;
            string amounts = string.Empty;
            string additionalData = string.Empty;
            string referenceData = string.Empty;
            string ValidTerminalID = string.Empty;
            string PurchaseID = string.Empty;
            this.ALDEFENTransactionType = TransactionType.QRInqueryTransaction;
            if (!this.TransactionInitialization(MsgState.ResultReceived))
                return null;
            PcPosMsg posMsg = new PcPosMsg(Common.ALDEFENMti);
            posMsg.set(new ISOField(3, Common.SSPQRInquery));
            posMsg.set(new ISOField(12, DateTime.Now.ToString("HHmmss")));
            posMsg.set(new ISOField(13, DateTime.Now.ToString("MMdd")));
            posMsg.set(new ISOField(25, "14"));
            posMsg.set(new ISOField(49, Common.ALDEFENCurrency));
            if (QRCode != null && QRCode.Trim() != string.Empty)
            {
                posMsg.set(new ISOField(62, QRCode));
            }
            posMsg.setPackager(this.Pack);
            byte[] input = posMsg.mac_pack();
            byte[] mac = ISOUtil.CalculateMAC(Common.SSPkey, input);
            posMsg.set(new ISOBinaryField(64, mac));
            posMsg.setHeader(new byte[0]);
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            return this.ALDEFENPosResult;
        }
        internal PosResult PcStarterPurchase_QR(string mainAmount, string amounts, string additionalData, string referenceData,string QRCode, string ValidTerminalID = null, string PurchaseID = null)
        {
            // PC-side QR purchase with the same amount, terminal and Sheba handling as
            // PcStarterPurchase, without PurchaseID checks, reserve data or Amount_Iban lists.
            this.ALDEFENTransactionType = TransactionType.Purchase;
            if (string.IsNullOrEmpty(mainAmount)) return this.ALDEFENRaiseError("04");

            try
            {
                long amount = long.Parse(mainAmount);
                if (amount < Common.MinimumAmount)
                    return this.ALDEFENRaiseError("02");

                if (!string.IsNullOrEmpty(amounts)&& ShebaRepository.Count <= 0)
                {
                    string[] splitAmounts = amounts.Split(',');
                    long amountListSum = 0;
                    for (int i = 0; i < splitAmounts.Length; i++)
                    {
                        amountListSum += long.Parse(splitAmounts[i]);
                    }
                    if (amountListSum != amount)
                        return this.ALDEFENRaiseError("04");
                    if (amountListSum < Common.MinimumAmount)
                        return this.ALDEFENRaiseError("02");
                }
            }
            catch (Exception)
            {
                return this.ALDEFENRaiseError("04");
            }
           
            if (!this.TransactionInitialization(MsgState.ResultReceived))
                return null;
            if (ValidTerminalID != null && ValidTerminalID.Trim() != string.Empty)
            {
                bool res = int.TryParse(ValidTerminalID, out int terminalNumber);
                if (!res || ValidTerminalID.Length > 8)
                {
                    this.ALDEFENRaiseError("71");
                    return null;
                }
            }
            //< Shebas >
            if (!string.IsNullOrEmpty(amounts) && ShebaRepository.Count > 0)
            {
                try
                {
                    long amountItems = 0;
                    long amountTotal = long.Parse(mainAmount);
                    string[] amountsList = amounts.Split(';');
                    Dictionary<string, string> newamnt = new Dictionary<string, string>();
                    int encAmntCount = amountsList.Length / 2;
                    string[] amntList = new string[ShebaRepository.Count];
                    for (int u = 0; u < amntList.Length; u++)
                        amntList[u] = "0";
                    for (int i = 0; i < amountsList.Length; i += 2)
                    {

                        var itemKVP = ShebaRepository.Where(x => x.Value.CompareTo(amountsList[i]) == 0).SingleOrDefault();
                        if (itemKVP.Value == null || itemKVP.Value == string.Empty)
                        {
                            this.ALDEFENRaiseError("73");
                            return null;
                        }

                        amountItems += long.Parse(amountsList[i + 1]);

                        amntList[itemKVP.Key] = amountsList[i + 1];

                    }
                    amounts = string.Join(",", amntList);
                    if (amountItems != amountTotal)
                    {
                        return ALDEFENRaiseError("04");
                    }
                }
                catch (Exception)
                {
                    ALDEFENRaiseError("73");
                    return null;
                }
            }
            //</ Shebas >


            PcPosMsg posMsg = this.CreatePcStarterPurchase_QR(mainAmount, amounts, additionalData, referenceData, QRCode, ValidTerminalID, PurchaseID);
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            return this.ALDEFENPosResult;
        }

        internal PosResult BillPayment(string billId, string paymentId, string additionalData, string referenceData)
        {
            // Bill payment. Setup runs before the ids are validated, and invalid ids give code 04
            // after the builder returns null.
            this.ALDEFENTransactionType = TransactionType.BillPay;
            if (!this.TransactionInitialization(MsgState.CardSwiped))
                return this.ALDEFENRaiseError("03");
            bool valide = false;
            PcPosMsg posMsg = this.CreateBillPayment(billId, paymentId, additionalData, referenceData, out valide);
            if (!valide)
            {
                return this.ALDEFENRaiseError("04");
            }
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            return this.ALDEFENPosResult;
        }

        internal PosResult BillRequest()
        {
            // Bill request with no input; a setup failure gives code 03.
            this.ALDEFENTransactionType = TransactionType.BillRequest;
            if (!this.TransactionInitialization(MsgState.CardSwiped))
                return this.ALDEFENRaiseError("03");

            PcPosMsg posMsg = this.CreateBillRequest();
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            return this.ALDEFENPosResult;
        }

        internal PosResult MCIBillInquery(string mciNumber, PhoneBillType mciBillType)
        {
            // Inquiry for the MCIBill processing code; the number is checked before any connection
            // is made.
            this.ALDEFENTransactionType = TransactionType.MCIBillInquery;
            if (string.IsNullOrEmpty(mciNumber))
                return this.ALDEFENRaiseError("04");

            // Exactly 11 digits with a leading 0, such as 01234567890; any string matching this
            // also passes the long.Parse below.
            var rex = new System.Text.RegularExpressions.Regex(
                "^[0][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]$");
            if (!rex.IsMatch(mciNumber))
            {
                return this.ALDEFENRaiseError("04");
            }
            try
            {
                long tmp = long.Parse(mciNumber);
            }
            catch (Exception)
            {
                return this.ALDEFENRaiseError("04");
            }


            if (!this.TransactionInitialization(MsgState.CardSwiped))
                return this.ALDEFENRaiseError("03");

            PcPosMsg posMsg = this.CreateMCIBillInquery(mciNumber, mciBillType);
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            return this.ALDEFENPosResult;
        }

        internal PosResult MCIBillPayment(string mciNumber, PhoneBillType mciBillType, string additionalData, string referenceData)
        {
            // Payment for the MCIBill processing code, with the same number check as the inquiry.
            this.ALDEFENTransactionType = TransactionType.MCIBillPay;

            if (string.IsNullOrEmpty(mciNumber))
                return this.ALDEFENRaiseError("04");

            var rex = new System.Text.RegularExpressions.Regex(
                "^[0][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]$");
            if (!rex.IsMatch(mciNumber))
            {
                return this.ALDEFENRaiseError("04");
            }
            try
            {
                long tmp = long.Parse(mciNumber);
            }
            catch (Exception)
            {
                return this.ALDEFENRaiseError("04");
            }


            if (!this.TransactionInitialization(MsgState.CardSwiped))
                return this.ALDEFENRaiseError("03");
            PcPosMsg posMsg = this.CreateMCIBillPayment(mciNumber, mciBillType, additionalData, referenceData);
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            return this.ALDEFENPosResult;
        }

        internal PosResult MCIBillRequest()
        {
            // Request for the MCIBill processing code with no input.
            this.ALDEFENTransactionType = TransactionType.MCIBillRequest;
            if (!this.TransactionInitialization(MsgState.CardSwiped))
                return this.ALDEFENRaiseError("03");

            PcPosMsg posMsg = this.CreateMCIBillRequest();
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            return this.ALDEFENPosResult;
        }
        internal PosResult PinCharge(string additionalData, string referenceData)
        {
            // PIN charge with no input checks before setup.
            this.ALDEFENTransactionType = TransactionType.PinCharge;
            if (!this.TransactionInitialization(MsgState.CardSwiped))
                return this.ALDEFENRaiseError("03");

            PcPosMsg posMsg = this.CreatePinCharge(additionalData, referenceData);
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            return this.ALDEFENPosResult;
        }


        internal PosResult TopupCharge(string mobileNumber, string additionalData, string referenceData)
        {
            // Top-up; the mobile number needs the same 11-digit, leading-zero shape as the MCIBill
            // number.
            this.ALDEFENTransactionType = TransactionType.TopupCarge;
            if (string.IsNullOrEmpty(mobileNumber))
                return this.ALDEFENRaiseError("04");

            var rex = new System.Text.RegularExpressions.Regex("^[0][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9][0-9]$");
            if (!rex.IsMatch(mobileNumber))
            {
                return this.ALDEFENRaiseError("04");
            }
            try
            {
                long tmp = long.Parse(mobileNumber);
            }
            catch (Exception)
            {
                return this.ALDEFENRaiseError("04");
            }


            if (!this.TransactionInitialization(MsgState.CardSwiped))
                return this.ALDEFENRaiseError("03");

            PcPosMsg posMsg = this.CreateTopupCharge(mobileNumber, additionalData, referenceData);
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            return this.ALDEFENPosResult;
        }

        internal PosResult GetReport(ReportAction reportType, ReportFilterType reportFilterType, string reportFromDate, string reportToDate, string serialId, string terminalPin, string fromTime, string toTime)
        {
            // Report exchange with its own wait loop instead of DoSyncOperation. Dates must have
            // the shape four digits, slash, two digits, slash, two digits.
            this.ALDEFENTransactionType = TransactionType.GetReport;

            var rex = new System.Text.RegularExpressions.Regex(
                "^[0-9][0-9][0-9][0-9]/[0-9][0-9]/[0-9][0-9]$");
            if (
                reportFilterType == ReportFilterType.ByDate &&
                (!rex.IsMatch(reportFromDate) ||
                    !rex.IsMatch(reportToDate))
                )
            {
                return this.ALDEFENRaiseError("04");
            }

            // The time pattern matches text ending in a time from 00:00 to 23:59. Time filtering
            // also needs reportFromDate in the date shape.
            var rexTime = new System.Text.RegularExpressions.Regex(
              "([2][0-3]:[0-5][0-9])|([0-1][0-9]:[0-5][0-9])$");
            if (
                reportFilterType == ReportFilterType.ByTime &&
                (!(rex.IsMatch(reportFromDate) && rexTime.IsMatch(fromTime)) ||
                    !rexTime.IsMatch(toTime))
                )
            {
                return this.ALDEFENRaiseError("04");
            }

            if (reportFilterType == ReportFilterType.ByDate)
            {
                try
                {
                    PersianCalendar pc = new PersianCalendar();
                    // Year, month and day are read from positions 0, 5 and 8 of the checked date
                    // shape and converted through PersianCalendar; an impossible date throws and a
                    // from-date after the to-date is rejected, both with code 04.
                    var fromDate = pc.ToDateTime(int.Parse(reportFromDate.Substring(0, 4)), int.Parse(reportFromDate.Substring(5, 2)),
                         int.Parse(reportFromDate.Substring(8, 2)), 0, 0, 0, 0);
                    var toDate = pc.ToDateTime(int.Parse(reportToDate.Substring(0, 4)), int.Parse(reportToDate.Substring(5, 2)),
                               int.Parse(reportToDate.Substring(8, 2)), 0, 0, 0, 0);
                    if (fromDate > toDate)
                    {
                        return this.ALDEFENRaiseError("04");
                    }
                }
                catch (Exception)
                {
                    return this.ALDEFENRaiseError("04");
                }
            }
            // Serial filtering needs a serial id.
            if (reportFilterType == ReportFilterType.BySerial && string.IsNullOrEmpty(serialId))
            {
                return this.ALDEFENRaiseError("04");
            }

            // Setup happens only after every input check has passed.
            if (!this.TransactionInitialization(MsgState.CardSwiped))
                return this.ALDEFENRaiseError("03");

            PcPosMsg posMsg = this.CreateGetReport(reportType, reportFilterType, reportFromDate, reportToDate, serialId, terminalPin, fromTime, toTime);
            if (this.Channel == null)
                return this.ALDEFENRaiseError("03");

            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            // The ack/nak timer gets 500 here. The loop waits for DataReceived or SepTimer expiry;
            // report parts keep it waiting until the last part sets DataReceived in
            // ALDEFENSerialResultReceived.
            this.AckNakTimer.SetTimer(500);
            if (this.AsyncType == AsyncType.Sync)
            {
                PcPosMsg ackPosMsg = null;
                while (!this.DataReceived && !this.SepTimer.EndofTimer)
                {
                    System.Threading.Thread.Sleep(100);
                }
                // On timeout a timeout message is sent and becomes the result. If data arrived but
                // the channel holds no message, a Nak is sent and replaces it; otherwise an End
                // state converts PcPosMsgResult. After the last report part, neither of those
                // applies while the channel holds a message, and the result built from the report
                // parts is kept.
                if (this.SepTimer != null && this.SepTimer.EndofTimer)
                {
                    ackPosMsg = this.CreateTimeoutPcPosMsg(this.Pack);
                    if (Channel != null)
                        this.Channel.send(ackPosMsg);
                    this.ALDEFENPosResult = this.Pack.ConvertValidatedPosResult(ackPosMsg, this._language);
                }
                if (this.DataReceived && this.Channel != null && this.Channel.PosMsg == null)
                {
                    ackPosMsg = this.CreateNakPcPosMsg(this.Pack, null);
                    this.Channel.send(ackPosMsg);
                    this.ALDEFENPosResult = this.Pack.ConvertValidatedPosResult(ackPosMsg, this._language);
                }
                else if (this.ALDEFENMsgState == MsgState.End)
                {
                    ackPosMsg = this.PcPosMsgResult;
                    this.ALDEFENPosResult = this.Pack.ConvertValidatedPosResult(ackPosMsg, this._language);
                }
                this.EndOfTransaction();
            }
            return this.ALDEFENPosResult;
        }

        internal PosResult GetAuthorizedOperations()
        {
            // Asks the terminal which operations are allowed. Setup is done inline like Inquiry,
            // and the result object is filled by ALDEFENSerialResultReceived through
            // ConvertAuthorizedOperations.
            if (this.Channel == null)
                return null;
            this.ALDEFENTransactionType = TransactionType.GetAuthorizedOperations;
            if (this.ALDEFENMediaType == MediaType.Network && !this.Channel.isConnected())
                this.Channel.connect();
            this.ALDEFENMsgState = MsgState.ResultReceived;
            PcPosMsg posMsg = this.CreateAuthorizedOperations();
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.AckNakTimer.SetTimer(500);
            if (this.AsyncType == AsyncType.Sync)
            {
                PcPosMsg ackPosMsg = null;
                while (!this.DataReceived && !this.SepTimer.EndofTimer)
                {
                    System.Threading.Thread.Sleep(100);
                }
                if (this.SepTimer != null && this.SepTimer.EndofTimer)
                {
                    ackPosMsg = this.CreateTimeoutPcPosMsg(this.Pack);
                    if (Channel != null)
                        this.Channel.send(ackPosMsg);
                    this.ALDEFENPosResult = this.Pack.ConvertValidatedPosResult(ackPosMsg, this._language);
                }
                // There is no End branch here: the authorized-operation data was already written
                // into ALDEFENPosResult by the receive handler.
                if (this.DataReceived && this.Channel != null && this.Channel.PosMsg == null)
                {
                    ackPosMsg = this.CreateNakPcPosMsg(this.Pack, null);
                    this.Channel.send(ackPosMsg);
                    this.ALDEFENPosResult = this.Pack.ConvertValidatedPosResult(ackPosMsg, this._language);
                }
                this.EndOfTransaction();
            }
            return this.ALDEFENPosResult;
        }

        #region Connection Test Message

        internal PosResult ConnectionTest()
        {
            // Echo test. The state is forced to ResultReceived before TransactionInitialization,
            // which therefore keeps it and only checks the channel and connection. Any exception
            // gives code 100 and null.
            try
            {
                if (this.Channel == null)
                    return null;
                this.ALDEFENTransactionType = TransactionType.EchoTest;
                if (this.ALDEFENMediaType == MediaType.Network && !this.Channel.isConnected())
                    this.Channel.connect();
                this.ALDEFENMsgState = MsgState.ResultReceived;
                if (!this.TransactionInitialization(ALDEFENMsgState))
                    return this.ALDEFENRaiseError("03");
                PcPosMsg posMsg = this.CreateConnectionTest();
                try
                {
                    this.Channel.send(posMsg);
                }
                catch (Exception ex)
                {
                    this.ALDEFENPosResult.ResponseDescription = ex.Message;
                    return this.ALDEFENPosResult;
                }
                this.AckNakTimer.SetTimer(0);
                if (this.AsyncType == AsyncType.Sync)
                {
                    PcPosMsg ackPosMsg = null;
                    while (!this.DataReceived && !this.SepTimer.EndofTimer)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                    // These three branches are exclusive, and the last one converts PcPosMsgResult
                    // whatever the state.
                    if (this.SepTimer != null && this.SepTimer.EndofTimer)
                    {
                        ackPosMsg = this.CreateTimeoutPcPosMsg(this.Pack);
                        if (Channel != null)
                            this.Channel.send(ackPosMsg);
                        this.ALDEFENPosResult = this.Pack.ConvertValidatedPosResult(ackPosMsg, this._language);
                    }
                    else if (this.DataReceived && this.Channel != null && this.Channel.PosMsg == null)
                    {
                        ackPosMsg = this.CreateNakPcPosMsg(this.Pack, null);
                        this.Channel.send(ackPosMsg);
                        this.ALDEFENPosResult = this.Pack.ConvertValidatedPosResult(ackPosMsg, this._language);
                    }
                    else
                    {
                        this.ALDEFENPosResult = this.Pack.ConvertValidatedPosResult(this.PcPosMsgResult, this._language);
                    }
                    this.EndOfTransaction();
                }
                return this.ALDEFENPosResult;
            }
            catch (Exception)
            {
                this.ALDEFENRaiseError("100");
                return null;
            }
        }


        #endregion

        internal PosResult GetTerminalNumber()
        {
            // Terminal id request, set up and waited for the same way as ConnectionTest.
            try
            {
                if (this.Channel == null)
                    return null;
                this.ALDEFENTransactionType = TransactionType.getTerminalID;
                if (this.ALDEFENMediaType == MediaType.Network && !this.Channel.isConnected())
                    this.Channel.connect();
                this.ALDEFENMsgState = MsgState.ResultReceived;
                if (!this.TransactionInitialization(ALDEFENMsgState))
                    return this.ALDEFENRaiseError("03");
                PcPosMsg posMsg = this.CreateTerminalIDMessage();
                try
                {
                    this.Channel.send(posMsg);
                }
                catch (Exception ex)
                {
                    this.ALDEFENPosResult.ResponseDescription = ex.Message;
                    return this.ALDEFENPosResult;
                }
                this.AckNakTimer.SetTimer(0);
                if (this.AsyncType == AsyncType.Sync)
                {
                    PcPosMsg ackPosMsg = null;
                    while (!this.DataReceived && !this.SepTimer.EndofTimer)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                    if (this.SepTimer != null && this.SepTimer.EndofTimer)
                    {
                        ackPosMsg = this.CreateTimeoutPcPosMsg(this.Pack);
                        if (Channel != null)
                            this.Channel.send(ackPosMsg);
                        this.ALDEFENPosResult = this.Pack.ConvertValidatedPosResult(ackPosMsg, this._language);
                    }
                    else if (this.DataReceived && this.Channel != null && this.Channel.PosMsg == null)
                    {
                        ackPosMsg = this.CreateNakPcPosMsg(this.Pack, null);
                        this.Channel.send(ackPosMsg);
                        this.ALDEFENPosResult = this.Pack.ConvertValidatedPosResult(ackPosMsg, this._language);
                    }
                    else
                    {
                        this.ALDEFENPosResult = this.Pack.ConvertValidatedPosResult(this.PcPosMsgResult, this._language);
                    }
                    this.EndOfTransaction();
                }
                return this.ALDEFENPosResult;
            }
            catch (Exception)
            {
                this.ALDEFENRaiseError("100");
                return null;
            }
        }

        internal PosResult TCIBillInquery(string phoneNumber, PhoneBillType phoneBillType)
        {
            // Inquiry for the TCIBill processing code; the number only has to parse as a long,
            // with no length or leading-zero check.
            this.ALDEFENTransactionType = TransactionType.TCIBillInquery;
            if (string.IsNullOrEmpty(phoneNumber))
                return this.ALDEFENRaiseError("04");
            try
            {
                long tmp = long.Parse(phoneNumber);
            }
            catch (Exception)
            {
                return this.ALDEFENRaiseError("04");
            }


            if (!this.TransactionInitialization(MsgState.CardSwiped))
                return this.ALDEFENRaiseError("03");

            PcPosMsg posMsg = this.CreateTCIBillInquery(phoneNumber, phoneBillType);
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            return this.ALDEFENPosResult;
        }
        internal PosResult TCIBillPayment(string phoneNumber, PhoneBillType phoneBillType, string additionalData, string referenceData)
        {
            // Payment for the TCIBill processing code, with the same number check as the inquiry.
            this.ALDEFENTransactionType = TransactionType.TCIBillPay;

            if (string.IsNullOrEmpty(phoneNumber))
                return this.ALDEFENRaiseError("04");

            try
            {
                long tmp = long.Parse(phoneNumber);
            }
            catch (Exception)
            {
                return this.ALDEFENRaiseError("04");
            }


            if (!this.TransactionInitialization(MsgState.CardSwiped))
                return this.ALDEFENRaiseError("03");
            PcPosMsg posMsg = this.CreateTCIBillPayment(phoneNumber, phoneBillType, additionalData, referenceData);
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            return this.ALDEFENPosResult;
        }
        internal PosResult TCIBillRequest()
        {
            // Request for the TCIBill processing code with no input.
            this.ALDEFENTransactionType = TransactionType.TCIBillRequest;
            if (!this.TransactionInitialization(MsgState.CardSwiped))
                return this.ALDEFENRaiseError("03");

            PcPosMsg posMsg = this.CreateTCIBillRequest();
            try
            {
                this.Channel.send(posMsg);
            }
            catch (Exception ex)
            {
                this.ALDEFENPosResult.ResponseDescription = ex.Message;
                return this.ALDEFENPosResult;
            }
            this.DoSyncOperation(true, false);
            return this.ALDEFENPosResult;
        }

        private void ConvertReportStringToXml()
        {
            // Builds ALDEFENPosResult.ReportXml from the '*'-separated report lines collected by
            // ALDEFENSerialResultReceived. A first item equal to Common.ALDEFENReportSum makes the
            // first line a summary; anything else is read as detail lines. Nothing happens when
            // there is no list.
            if (this.ALDEFENPosResult.ReportList != null)
            {
                XmlDocument myXmlDocument = new XmlDocument();

                XmlDeclaration xmlDeclaration = myXmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
                // Create a new nodes.
                XmlElement rootNode = myXmlDocument.DocumentElement;
                // With no root yet, inserting before null appends the declaration, so it comes
                // first.
                myXmlDocument.InsertBefore(xmlDeclaration, rootNode);

                XmlElement parentNode = myXmlDocument.CreateElement(string.Empty, /*Prefix*/ "Transactions", string.Empty /*Namepace*/);
                myXmlDocument.AppendChild(parentNode);

                string type;
                try
                {
                    // An empty list throws here and the method returns without setting ReportXml.
                    type = this.ALDEFENPosResult.ReportList[0].Split('*')[0];
                }
                catch (Exception)
                {
                    return;
                }
                if (type == Common.ALDEFENReportSum)
                {
                    //summery report
                    string[] items = this.ALDEFENPosResult.ReportList[0].Split('*');
                    // Items 1 to 12 fill twelve elements in a fixed order, paired as BillCount and
                    // BillSum, ChargeCount and ChargeSum and so on; a line with fewer than 13
                    // items throws out of this method.
                    XmlElement childBillCountNode = myXmlDocument.CreateElement(string.Empty, "BillCount", string.Empty);
                    XmlText childText = myXmlDocument.CreateTextNode(items[1]);
                    childBillCountNode.AppendChild(childText);
                    parentNode.AppendChild(childBillCountNode);

                    XmlElement childBillSumNode = myXmlDocument.CreateElement(string.Empty, "BillSum", string.Empty);
                    childText = myXmlDocument.CreateTextNode(items[2]);
                    childBillSumNode.AppendChild(childText);
                    parentNode.AppendChild(childBillSumNode);

                    XmlElement childChargeCountNode = myXmlDocument.CreateElement(string.Empty, "ChargeCount", string.Empty);
                    childText = myXmlDocument.CreateTextNode(items[3]);
                    childChargeCountNode.AppendChild(childText);
                    parentNode.AppendChild(childChargeCountNode);

                    XmlElement childChargeSumNode = myXmlDocument.CreateElement(string.Empty, "ChargeSum", string.Empty);
                    childText = myXmlDocument.CreateTextNode(items[4]);
                    childChargeSumNode.AppendChild(childText);
                    parentNode.AppendChild(childChargeSumNode);

                    XmlElement childTopupChargeCountNode = myXmlDocument.CreateElement(string.Empty, "TopupChargeCount", string.Empty);
                    childText = myXmlDocument.CreateTextNode(items[5]);
                    childTopupChargeCountNode.AppendChild(childText);
                    parentNode.AppendChild(childTopupChargeCountNode);

                    XmlElement childTopupChargeSumNode = myXmlDocument.CreateElement(string.Empty, "TopupChargeSum", string.Empty);
                    childText = myXmlDocument.CreateTextNode(items[6]);
                    childTopupChargeSumNode.AppendChild(childText);
                    parentNode.AppendChild(childTopupChargeSumNode);

                    XmlElement childBuyCountNode = myXmlDocument.CreateElement(string.Empty, "BuyCount", string.Empty);
                    childText = myXmlDocument.CreateTextNode(items[7]);
                    childBuyCountNode.AppendChild(childText);
                    parentNode.AppendChild(childBuyCountNode);

                    XmlElement childBuySumNode = myXmlDocument.CreateElement(string.Empty, "BuySum", string.Empty);
                    childText = myXmlDocument.CreateTextNode(items[8]);
                    childBuySumNode.AppendChild(childText);
                    parentNode.AppendChild(childBuySumNode);

                    XmlElement childMultiChargeCountNode = myXmlDocument.CreateElement(string.Empty, "MultiChargeCount", string.Empty);
                    childText = myXmlDocument.CreateTextNode(items[9]);
                    childMultiChargeCountNode.AppendChild(childText);
                    parentNode.AppendChild(childMultiChargeCountNode);

                    XmlElement childMultiChargeSumNode = myXmlDocument.CreateElement(string.Empty, "MultiChargeSum", string.Empty);
                    childText = myXmlDocument.CreateTextNode(items[10]);
                    childMultiChargeSumNode.AppendChild(childText);
                    parentNode.AppendChild(childMultiChargeSumNode);

                    XmlElement childPaymentServiceCountNode = myXmlDocument.CreateElement(string.Empty, "PaymentServiceCount", string.Empty);
                    childText = myXmlDocument.CreateTextNode(items[11]);
                    childPaymentServiceCountNode.AppendChild(childText);
                    parentNode.AppendChild(childPaymentServiceCountNode);
                    XmlElement childPaymentServiceSumNode = myXmlDocument.CreateElement(string.Empty, "PaymentServiceSum", string.Empty);
                    childText = myXmlDocument.CreateTextNode(items[12]);
                    childPaymentServiceSumNode.AppendChild(childText);
                    parentNode.AppendChild(childPaymentServiceSumNode);
                }
                else
                {
                    //detail report
                    int transactionNumber = 1;
                    int andOffset = 0;
                    // Each transaction takes 10 items, and items.Length / 10 drops a trailing
                    // partial group: 25 items yield 2 transactions. Elements are named
                    // Transation1, Transation2 and so on, numbered across all lines.
                    int itemPerTransCont = 10;
                    foreach (var reportLine in this.ALDEFENPosResult.ReportList)
                    {
                        string[] items = reportLine.Split('*');

                        for (int l = 0; l < items.Length / itemPerTransCont; l++)
                        {
                            XmlElement childNode = myXmlDocument.CreateElement(string.Empty, "Transation" + transactionNumber, string.Empty);
                            parentNode.AppendChild(childNode);

                            XmlElement TransationTypeNode = myXmlDocument.CreateElement(string.Empty, "TransationType", string.Empty);
                            string TransationType = string.Empty;
                            // Type codes not listed leave TransationType empty, and such
                            // transactions go through the default HashPan branch.
                            switch (items[l * itemPerTransCont])
                            {
                                case Common.ALDEFENReportPurchase: TransationType = "Purchase"; break;
                                case Common.ALDEFENReportBill: TransationType = "Bill"; break;
                                case Common.ALDEFENReportPinCharge: TransationType = "PinCharge"; break;
                                case Common.ALDEFENReportTopup: TransationType = "TopupCarge"; break;
                                case Common.ALDEFENReportPaymentService: TransationType = "PaymentService"; break;
                            }
                            XmlText childText = myXmlDocument.CreateTextNode(TransationType);
                            TransationTypeNode.AppendChild(childText);
                            childNode.AppendChild(TransationTypeNode);

                            XmlElement DateNode = myXmlDocument.CreateElement(string.Empty, "Date", string.Empty);
                            // Item 1 holds date and time separated by a space; a value without a
                            // space throws when the time is read.
                            childText = myXmlDocument.CreateTextNode(items[l * itemPerTransCont + 1].Split(' ')[0]);
                            DateNode.AppendChild(childText);
                            childNode.AppendChild(DateNode);

                            XmlElement TimeNode = myXmlDocument.CreateElement(string.Empty, "Time", string.Empty);
                            childText = myXmlDocument.CreateTextNode(items[l * itemPerTransCont + 1].Split(' ')[1]);
                            TimeNode.AppendChild(childText);
                            childNode.AppendChild(TimeNode);

                            XmlElement ShiftNumNode = myXmlDocument.CreateElement(string.Empty, "ShiftNum", string.Empty);
                            childText = myXmlDocument.CreateTextNode(items[l * itemPerTransCont + 2]);
                            ShiftNumNode.AppendChild(childText);
                            childNode.AppendChild(ShiftNumNode);

                            XmlElement TraceNoNode = myXmlDocument.CreateElement(string.Empty, "TraceNo", string.Empty);
                            childText = myXmlDocument.CreateTextNode(items[l * itemPerTransCont + 3]);
                            TraceNoNode.AppendChild(childText);
                            childNode.AppendChild(TraceNoNode);

                            XmlElement AmountNode = myXmlDocument.CreateElement(string.Empty, "Amount", string.Empty);
                            childText = myXmlDocument.CreateTextNode(items[l * itemPerTransCont + 4]);
                            AmountNode.AppendChild(childText);
                            childNode.AppendChild(AmountNode);

                            XmlElement RRNNode = myXmlDocument.CreateElement(string.Empty, "RRN", string.Empty);
                            childText = myXmlDocument.CreateTextNode(items[l * itemPerTransCont + 5]);
                            RRNNode.AppendChild(childText);
                            childNode.AppendChild(RRNNode);

                            XmlElement BankNode = myXmlDocument.CreateElement(string.Empty, "Bank", string.Empty);
                            childText = myXmlDocument.CreateTextNode(items[l * itemPerTransCont + 6]);
                            BankNode.AppendChild(childText);
                            childNode.AppendChild(BankNode);

                            XmlElement MaskPanNode = myXmlDocument.CreateElement(string.Empty, "MaskPan", string.Empty);
                            childText = myXmlDocument.CreateTextNode(items[l * itemPerTransCont + 7]);
                            MaskPanNode.AppendChild(childText);
                            childNode.AppendChild(MaskPanNode);

                            XmlElement HashPanNode = myXmlDocument.CreateElement(string.Empty, "HashPan", string.Empty);
                            // Bill items with = in item 8 split into hash, bill id and payment id;
                            // a failure inside this block is swallowed, leaving the transaction
                            // with whatever nodes were already added.
                            if (TransationType == "Bill" && items[l * itemPerTransCont + 8].Contains("="))
                            {
                                try
                                {
                                    string[] hashPanParts = items[l * itemPerTransCont + 8].Split('=');
                                    childText = myXmlDocument.CreateTextNode(hashPanParts[0]);
                                    HashPanNode.AppendChild(childText);
                                    childNode.AppendChild(HashPanNode);
                                    XmlElement BillIdNode = myXmlDocument.CreateElement(string.Empty, "BillId", string.Empty);
                                    childText = myXmlDocument.CreateTextNode(hashPanParts[1]);
                                    BillIdNode.AppendChild(childText);
                                    childNode.AppendChild(BillIdNode);
                                    XmlElement PayIdNode = myXmlDocument.CreateElement(string.Empty, "PayId", string.Empty);
                                    childText = myXmlDocument.CreateTextNode(hashPanParts[2]);
                                    PayIdNode.AppendChild(childText);
                                    childNode.AppendChild(PayIdNode);
                                    XmlElement TerminalIdNode1 = myXmlDocument.CreateElement(string.Empty, "TerminalId", string.Empty);
                                    childText = myXmlDocument.CreateTextNode(items[l * itemPerTransCont + 9]);
                                    TerminalIdNode1.AppendChild(childText);
                                    childNode.AppendChild(TerminalIdNode1);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            else if (TransationType == "PaymentService")
                            {

                                // Payment service: item 8 splits on = into hash and items, and
                                // item 9 holds amounts. The terminal id comes from item 10 when
                                // item 9 is empty, else item 11; if item 11 does not exist, the
                                // Amounts node is removed and item 9 is used as the terminal id.
                                string[] hashPanParts = items[l * itemPerTransCont + 8].Split('=');
                                XmlElement HashPANNode = myXmlDocument.CreateElement(string.Empty, "HashPAN", string.Empty);
                                childText = myXmlDocument.CreateTextNode(hashPanParts[0]);
                                HashPANNode.AppendChild(childText);
                                childNode.AppendChild(HashPANNode);
                                XmlElement ItemsNode = myXmlDocument.CreateElement(string.Empty, "Items", string.Empty);
                                childText = myXmlDocument.CreateTextNode(hashPanParts[1]);
                                ItemsNode.AppendChild(childText);
                                childNode.AppendChild(ItemsNode);
                                XmlElement AmountsNode = myXmlDocument.CreateElement(string.Empty, "Amounts", string.Empty);
                                childText = myXmlDocument.CreateTextNode(items[l * itemPerTransCont + 9]);
                                AmountsNode.AppendChild(childText);
                                childNode.AppendChild(AmountsNode);
                                XmlElement TerminalIdNode1 = myXmlDocument.CreateElement(string.Empty, "TerminalId", string.Empty);
                                if (items[l * itemPerTransCont + 9] == string.Empty)
                                {
                                    childText = myXmlDocument.CreateTextNode(items[l * itemPerTransCont + 10]);
                                }
                                else
                                {
                                    try
                                    {
                                        string temp = items[l * itemPerTransCont + 11];
                                        childText = myXmlDocument.CreateTextNode(items[l * itemPerTransCont + 11]);
                                    }
                                    catch
                                    {
                                        childNode.RemoveChild(AmountsNode);
                                        string temp = items[l * itemPerTransCont + 9];
                                        childText = myXmlDocument.CreateTextNode(items[l * itemPerTransCont + 9]);
                                    }
                                }
                                TerminalIdNode1.AppendChild(childText);
                                childNode.AppendChild(TerminalIdNode1);
                            }
                            else
                            {
                                // Any other type writes item 8 as HashPan and item 9 as
                                // TerminalId.
                                childText = myXmlDocument.CreateTextNode(items[l * itemPerTransCont + 8]);
                                HashPanNode.AppendChild(childText);
                                childNode.AppendChild(HashPanNode);
                                XmlElement TerminalIdNode1 = myXmlDocument.CreateElement(string.Empty, "TerminalId", string.Empty);
                                childText = myXmlDocument.CreateTextNode(items[l * itemPerTransCont + 9]);
                                TerminalIdNode1.AppendChild(childText);
                                childNode.AppendChild(TerminalIdNode1);
                            }
                            transactionNumber++;
                        }
                    }
                }
                this.ALDEFENPosResult.ReportXml = myXmlDocument.InnerXml;
            }
        }
        private void ConvertAuthorizedOperations(string validStr)
        {
            // Reads nine '*'-separated flags in a fixed order onto the Is*Operation properties: 0
            // sets false, 1 sets true, and other text leaves the property as it was. For
            // 1*0*1*1*0*1*1*0*1, balance is true and bill false. Fewer than nine items throw,
            // which ALDEFENSerialResultReceived turns into code 100.
            string[] items = validStr.Split('*');
            if (items[0] == "0")
                this.ALDEFENPosResult.IsBalanceValidOperation = false;
            else if (items[0] == "1")
                this.ALDEFENPosResult.IsBalanceValidOperation = true;
            if (items[1] == "0")
                this.ALDEFENPosResult.IsBillValidOperation = false;
            else if (items[1] == "1")
                this.ALDEFENPosResult.IsBillValidOperation = true;
            if (items[2] == "0")
                this.ALDEFENPosResult.IsGetReportValidOperation = false;
            else if (items[2] == "1")
                this.ALDEFENPosResult.IsGetReportValidOperation = true;
            if (items[3] == "0")
                this.ALDEFENPosResult.IsMCIBillValidOperation = false;
            else if (items[3] == "1")
                this.ALDEFENPosResult.IsMCIBillValidOperation = true;
            if (items[4] == "0")
                this.ALDEFENPosResult.IsPinChargeValidOperation = false;
            else if (items[4] == "1")
                this.ALDEFENPosResult.IsPinChargeValidOperation = true;
            if (items[5] == "0")
                this.ALDEFENPosResult.IsPurchaseValidOperation = false;
            else if (items[5] == "1")
                this.ALDEFENPosResult.IsPurchaseValidOperation = true;
            if (items[6] == "0")
                this.ALDEFENPosResult.IsTopupChargeValidOperation = false;
            else if (items[6] == "1")
                this.ALDEFENPosResult.IsTopupChargeValidOperation = true;
            if (items[7] == "0")
                this.ALDEFENPosResult.IsTCIBillValidOperation = false;
            else if (items[7] == "1")
                this.ALDEFENPosResult.IsTCIBillValidOperation = true;
            if (items[8] == "0")
                this.ALDEFENPosResult.IsPaymentServiceOperation = false;
            else if (items[8] == "1")
                this.ALDEFENPosResult.IsPaymentServiceOperation = true;
        }

        private void Wait_For_Result(bool closeConnection, bool MultiStepTransaction = false)
        {
            // Sync wait used by WaitForResult; it matches DoSyncOperation except that the ack/nak
            // timer is armed with 0 instead of 1000. In Async mode it returns at once after arming
            // the timer.
            PcPosMsg ackPosMsg = null;
            this.AckNakTimer.SetTimer(0);
            if (this.AsyncType == AsyncType.Sync)
            {
                while (!this.DataReceived && !this.SepTimer.EndofTimer)
                {
                    Thread.Sleep(100);
                }
                if (this.SepTimer != null && this.SepTimer.EndofTimer)
                {
                    ackPosMsg = this.CreateTimeoutPcPosMsg(this.Pack);
                    Channel.send(ackPosMsg);
                }
                if (this.DataReceived && this.Channel != null && this.Channel.PosMsg == null)
                {
                    ackPosMsg = this.CreateNakPcPosMsg(this.Pack, null);
                    Channel.send(ackPosMsg);
                }
                else if (this.ALDEFENMsgState == MsgState.End)
                {
                    ackPosMsg = this.PcPosMsgResult;
                }
                this.ALDEFENPosResult = this.Pack.ConvertValidatedPosResult(ackPosMsg, this._language);
                if (closeConnection && !MultiStepTransaction)
                    this.EndOfTransaction();
            }
        }

        private void DoSyncOperation(bool closeConnection, bool MultiStepTransaction = false)
        {
            // Standard wait after a send: in Sync mode it polls every 100 ms until DataReceived or
            // SepTimer expiry, picks the message to convert and ends the transaction unless told
            // to keep it open. In Async mode it only arms the ack/nak timer and returns, leaving
            // the result to the events.
            this.AckNakTimer.SetTimer(1000);
            if (this.AsyncType == AsyncType.Sync)
            {
                PcPosMsg ackPosMsg = null;
                while (!this.DataReceived && !this.SepTimer.EndofTimer)
                {
                    Thread.Sleep(100);
                }
                // On timeout a timeout message goes to the terminal. The next check can replace
                // it: in Sync mode RaiseTimeoutPcPosMsg has set DataReceived, so if the channel
                // holds no message a Nak is sent and converted instead.
                if (this.SepTimer != null && this.SepTimer.EndofTimer)
                {
                    ackPosMsg = this.CreateTimeoutPcPosMsg(this.Pack);
                    Channel.send(ackPosMsg);
                }
                if (this.DataReceived && this.Channel != null && this.Channel.PosMsg == null)
                {
                    ackPosMsg = this.CreateNakPcPosMsg(this.Pack, null);
                    Channel.send(ackPosMsg);
                }
                else if (this.ALDEFENMsgState == MsgState.End)
                {
                    // With state End, the final message captured by the receive handler is the one
                    // converted.
                    ackPosMsg = this.PcPosMsgResult;
                }
                // ALDEFENPosResult is replaced by the conversion of whichever message was picked.
                this.ALDEFENPosResult = this.Pack.ConvertValidatedPosResult(ackPosMsg, this._language);
                // closeConnection false or MultiStepTransaction true keeps the state and
                // connection for a following step.
                if (closeConnection && !MultiStepTransaction)
                    this.EndOfTransaction();
            }
        }

        private bool TransactionInitialization(MsgState msgStatePcStart)
        {
            // Prepares an exchange: moves the state from Start to the requested one, keeping any
            // other state, and connects a network channel if needed. Returns false when there is
            // no channel or the connection fails.
            if (this.Channel == null)
                return false;
            if (this.ALDEFENMsgState == MsgState.Start)
                this.ALDEFENMsgState = msgStatePcStart;
            if (this.ALDEFENMediaType == MediaType.Network && !this.Channel.isConnected())
                if (!this.Channel.connect())
                {
                    return false;
                }
            return true;
        }

        private void EndOfTransaction()
        {
            // Sets Start before calling Dispose, so the state is reset even when Dispose returns
            // early on a null result.
            this.ALDEFENMsgState = MsgState.Start;
            this.Dispose();
        }

        private PosResult ALDEFENRaiseError(string responseCode)
        {
            // Sets the response code and its localized description on ALDEFENPosResult. In Sync
            // mode it logs and returns that result; in Async mode it delivers it through
            // PosResultReceived, which also ends the transaction, and returns null, so Async
            // callers get null back.
            if (this.ALDEFENPosResult == null)
                this.ALDEFENPosResult = new PosResult();
            this.ALDEFENPosResult.ResponseCode = responseCode;
            this.ALDEFENPosResult.ResponseDescription = Common.GetResponseMessage(this._language, this.ALDEFENPosResult.ResponseCode);
            if (this.AsyncType == AsyncType.Sync)
            {
                log.Error("ALDEFENRaiseError : " + this.ALDEFENPosResult.ToString());
                return this.ALDEFENPosResult;
            }
            if (this.AsyncType == AsyncType.Async)
                this.PosResultReceived(null, false);
            return null;
        }

        private string CheckReferenceData(string referenceData)
        {
            // Prepares reference text for field 56: null or empty gives null, over 150 characters
            // gives null so the field is left out, and otherwise @ and = become spaces, so a@b=c
            // is sent as a b c.
            if (string.IsNullOrEmpty(referenceData))
                return null;
            if (referenceData.Length > 150)
                return null;
            return referenceData.Replace('@', ' ').Replace('=', ' ');
        }

        internal PosResult CardSwipedReceived(PcPosMsg posMsg)
        {
            // Called from the Async card-swiped branch of ALDEFENSerialResultReceived. Conversion
            // creates a new result, so the purchase-type dictionary read beforehand is copied over
            // before ALDEFENCardSwiped fires. A null result object or any other exception gives
            // code 100 and null.
            try
            {
                if (this.Pack == null)
                    return null;
                Dictionary<string, string> purchaseTypes = this.ALDEFENPosResult.PurchaseTypesDictionary;
                this.ALDEFENPosResult = this.Pack.ConvertValidatedPosResult(posMsg, this._language);
                this.ALDEFENPosResult.PurchaseTypesDictionary = purchaseTypes;
                if (this.ALDEFENCardSwiped != null)
                    this.ALDEFENCardSwiped(this.ALDEFENPosResult);
                return this.ALDEFENPosResult;
            }
            catch (Exception)
            {
                this.ALDEFENPosResult = new PosResult { ResponseCode = "100" };
                this.ALDEFENPosResult.ResponseDescription = Common.GetResponseMessage(this._language, this.ALDEFENPosResult.ResponseCode);
                return null;
            }
        }

        internal PosResult PosResultReceived(PcPosMsg posMsg, bool convert)
        {
            // Completes an exchange and reports it: EndOfTransaction runs first, then the message
            // is converted when convert is true, and ALDEFENPosResultReceived fires. Passing false
            // keeps an ALDEFENPosResult already filled, as for errors, reports and authorized
            // operations. Exceptions give code 100 and null.
            try
            {
                // Ending first means the state is already Start when the event handlers run.
                this.EndOfTransaction();
                if (this.Pack == null)
                    return null;
                if (convert)
                    this.ALDEFENPosResult = this.Pack.ConvertValidatedPosResult(posMsg, this._language);
                if (this.ALDEFENPosResultReceived != null)
                {
                    this.ALDEFENPosResultReceived(this.ALDEFENPosResult);
                }
                // Results are logged only when they carry a terminal id; error deliveries with
                // convert false are logged below either way.
                if (!string.IsNullOrEmpty(this.ALDEFENPosResult.TerminalId))
                {
                    log.Warn("result is : " + this.ALDEFENPosResult.ToString());
                }
                if (!convert)
                {
                    log.Warn("ALDEFENRaiseError : " + this.ALDEFENPosResult.ToString());
                }
                return this.ALDEFENPosResult;
            }
            catch (Exception ex)
            {
                log.Error("exception occured in pos result : " + ex.Message);
                this.ALDEFENPosResult = new PosResult { ResponseCode = "100" };
                this.ALDEFENPosResult.ResponseDescription = Common.GetResponseMessage(this._language, this.ALDEFENPosResult.ResponseCode);
                return null;
            }
        }
        internal void RaiseTimeoutPcPosMsg()
        {
            // SepTimer expiry handler. In Async mode the timeout message becomes the final result
            // through PosResultReceived; in Sync mode it only sets DataReceived, and the waiting
            // loop sees EndofTimer and sends the timeout message itself.
            PcPosMsg ackPosMsg = this.CreateTimeoutPcPosMsg(this.Pack);
            if (this._asyncType == AsyncType.Async)
                this.PosResultReceived(ackPosMsg, true);
            else
            {
                DataReceived = true;
            }
        }

        internal void AckNakResultReceived()
        {
            // Ack/nak timer handler. If no ack or nak has arrived, a Nak message is built; in
            // Async mode that message, or null when an ack or nak did arrive, is converted and
            // delivered. In Sync mode it sets DataReceived so the wait loop stops.
            PcPosMsg ackPosMsg = null;
            if (!WaitForAckNak)
            {
                ackPosMsg = this.CreateNakPcPosMsg(this.Pack, null);
            }
            if (this._asyncType == AsyncType.Async)
                this.PosResultReceived(ackPosMsg, true);
            else
            {
                DataReceived = true;
            }
        }

        protected PosResult ALDEFENSerialResultReceived(PcPosMsg posMsg)
        {
            // Dispatches one received message, in an order that matters: field 39 ack, nak and
            // invalid codes first, then codes that end the exchange, then field 3 replies for
            // reports, authorized operations and QR inquiry, and finally handling by mode and
            // ALDEFENMsgState. Ending branches set DataReceived and End, then deliver the message
            // in Async mode or keep Channel.PosMsg for the Sync wait. Exceptions give code 100.
            try
            {
                if (posMsg == null)
                    return null;

                // DataReceived is cleared after a 200 ms pause, so only branches that set it again
                // end a Sync wait.
                System.Threading.Thread.Sleep(200);
                this.DataReceived = false;
                // An ack sets WaitForAckNak, stops the ack/nak timer and calls
                // SepTimer.SetTimer(0); nothing is finished, so the wait continues.
                if (posMsg.hasField(39) && posMsg.getString(39) == Common.ALDEFENAckRes)
                {
                    this.WaitForAckNak = true;
                    this.AckNakTimer.UnSetTimer();
                    this.SepTimer.SetTimer(0);
                    return null;
                }
                // A nak is recorded the same way but leaves SepTimer as it was.
                if (posMsg.hasField(39) && posMsg.getString(39) == Common.ALDEFENNackRes)
                {
                    this.WaitForAckNak = true;
                    this.AckNakTimer.UnSetTimer();
                    return null;
                }
                // An invalid-data reply ends the exchange with the reply as its result.
                if (posMsg.hasField(39) && posMsg.getString(39) == Common.ALDEFENInvalidRes)
                {
                    this.DataReceived = true;
                    this.ALDEFENMsgState = MsgState.End;
                    if (this.AsyncType == AsyncType.Async)
                        this.PosResultReceived(posMsg, true);
                    else
                        this.PcPosMsgResult = this.Channel.PosMsg;
                    return null;
                }
                // Cancel and print-error replies with the expected MTI end the exchange. A timeout
                // reply ends it when the state is not Start, or in state Start only for the
                // Purchase and QRTransaction types.
                if ((posMsg.getMTI() == Common.ALDEFENMti && posMsg.getString(39) == Common.ALDEFENCancleRes)
                    || (posMsg.getString(39) == Common.ALDEFENTimeOutRes && this.ALDEFENMsgState != MsgState.Start)
                    || (posMsg.getMTI() == Common.ALDEFENMti && posMsg.getString(39) == Common.ALDEFENCancleRes)
                    || (posMsg.getString(39) == Common.ALDEFENTimeOutRes && this.ALDEFENMsgState == MsgState.Start && this.ALDEFENTransactionType == TransactionType.Purchase)
                    || (posMsg.getMTI() == Common.ALDEFENMti && posMsg.getString(39) == Common.ALDEFENCancleRes)
                    || (posMsg.getString(39) == Common.ALDEFENTimeOutRes && this.ALDEFENMsgState == MsgState.Start && this.ALDEFENTransactionType == TransactionType.QRTransaction)
                    || (posMsg.getMTI() == Common.ALDEFENMti && posMsg.getString(39) == Common.ALDEFENPrintError))
                {
                    this.DataReceived = true;
                    this.ALDEFENMsgState = MsgState.End;
                    if (this.AsyncType == AsyncType.Async)
                        this.PosResultReceived(posMsg, true);
                    else
                        this.PcPosMsgResult = this.Channel.PosMsg;
                    return null;
                }
                // A no-transaction reply ends the exchange.
                if (posMsg.getMTI() == Common.ALDEFENMti && posMsg.getString(39) == Common.ALDEFENNoTransactionRes)
                {
                    this.DataReceived = true;
                    this.ALDEFENMsgState = MsgState.End;
                    if (this.AsyncType == AsyncType.Async)
                        this.PosResultReceived(posMsg, true);
                    else
                        this.PcPosMsgResult = this.Channel.PosMsg;
                    return null;
                }
                // An invalid-account-type reply ends the exchange.
                if (posMsg.getMTI() == Common.ALDEFENMti && posMsg.getString(39) == Common.ALDEFENInvalidAccountType)
                {
                    this.DataReceived = true;
                    this.ALDEFENMsgState = MsgState.End;
                    if (this.AsyncType == AsyncType.Async)
                        this.PosResultReceived(posMsg, true);
                    else
                        this.PcPosMsgResult = this.Channel.PosMsg;
                    return null;
                }
                // An access reply ends the exchange only once the state has left Start.
                if (posMsg.getMTI() == Common.ALDEFENMti && posMsg.getString(39) == Common.ALDEFENAccessRes && this.ALDEFENMsgState != MsgState.Start)
                {
                    this.DataReceived = true;
                    this.ALDEFENMsgState = MsgState.End;
                    if (this.AsyncType == AsyncType.Async)
                        this.PosResultReceived(posMsg, true);
                    else
                        this.PcPosMsgResult = this.Channel.PosMsg;
                    return null;
                }
                // Report replies arrive in parts. Field 60 equal to Common.ALDEFENReportLastPart
                // marks the last one: its field 48 is added, the code set to 00, the XML built and
                // DataReceived set, and in Async mode the filled result is delivered without
                // conversion. Earlier parts are acked and their field 48 appended to ReportList.
                if (posMsg.hasField(3) && posMsg.getString(3) == Common.ALDEFENReportResult)
                {
                    if (
                        posMsg.hasField(60) && posMsg.getString(60) == Common.ALDEFENReportLastPart)
                    {
                        this.DataReceived = true;
                        this.ALDEFENPosResult.ResponseCode = "00";
                        this.ALDEFENPosResult.ResponseDescription = Common.GetResponseMessage(this._language, this.ALDEFENPosResult.ResponseCode);

                        if (posMsg.hasField(48))
                        {
                            if (this.ALDEFENPosResult.ReportList == null)
                                this.ALDEFENPosResult.ReportList = new List<string>();
                            this.ALDEFENPosResult.ReportList.Add(posMsg.getString(48));
                        }
                        this.ConvertReportStringToXml();
                        if (this.AsyncType == AsyncType.Async)
                            this.PosResultReceived(this.PcPosMsgResult, false);
                    }
                    else
                    {
                        // A failed ack send returns the result with the exception text, and that
                        // part is not added to the list.
                        PcPosMsg ackPosMsg = this.CreateAckPcPosMsg(this.Pack, posMsg);
                        try
                        {
                            this.Channel.send(ackPosMsg);
                        }
                        catch (Exception ex)
                        {
                            this.ALDEFENPosResult.ResponseDescription = ex.Message;
                            return this.ALDEFENPosResult;
                        }
                        if (posMsg.hasField(48))
                        {
                            if (this.ALDEFENPosResult.ReportList == null)
                                this.ALDEFENPosResult.ReportList = new List<string>();
                            this.ALDEFENPosResult.ReportList.Add(posMsg.getString(48));
                        }
                    }
                    return null;
                }

                // Authorized-operation replies write the flags from field 48 and the version from
                // field 57 straight into ALDEFENPosResult, set code 00 and DataReceived, and in
                // Async mode deliver without conversion.
                if (posMsg.hasField(3) && posMsg.getString(3) == Common.ALDEFENAuthOpResult)
                {
                    this.ALDEFENPosResult.ResponseCode = "00";
                    this.ALDEFENPosResult.ResponseDescription = Common.GetResponseMessage(this._language, this.ALDEFENPosResult.ResponseCode);

                    if (posMsg.hasField(48))
                        this.ConvertAuthorizedOperations(posMsg.getString(48));
                    if (posMsg.hasField(57))
                        this.ALDEFENPosResult.POS_Version = posMsg.getString(57);
                    this.DataReceived = true;
                    if (this.AsyncType == AsyncType.Async)
                        this.PosResultReceived(this.PcPosMsgResult, false);
                    return null;
                }

                // QR inquiry replies end the exchange in either mode; only Async delivers at once.
                if (posMsg.hasField(3) && posMsg.getString(3) == Common.SSPQRInqueryRes)
                {
                    this.DataReceived = true;

                    if (this.AsyncType == AsyncType.Async)
                    {
                        this.PcPosMsgResult = this.Channel.PosMsg;
                        this.ALDEFENMsgState = MsgState.End;
                        this.PosResultReceived(posMsg, true);
                    }
                    else
                    {
                        this.ALDEFENMsgState = MsgState.End;
                        this.PcPosMsgResult = this.Channel.PosMsg;
                    }

                    return null;
                }

                // Sync, card swiped: a purchase-swiped or payment service reply ends the exchange,
                // parsing purchase types when field 57 equals Common.ALDEFENPurchase. A QR result
                // also ends it and switches the type to QRTransaction. Any other reply moves to
                // ResultReceived without DataReceived, so the wait goes on for the next message.
                // Each case is acked.
                if (this.AsyncType == AsyncType.Sync && this.ALDEFENMsgState == MsgState.CardSwiped)
                {
                    if (posMsg.hasField(3) && (posMsg.getString(3) == Common.ALDEFENPurchaseSwiped || posMsg.getString(3) == Common.ALDEFENPaymentServiceResult))
                    {
                        if (posMsg.hasField(57) && posMsg.getString(57).CompareTo(Common.ALDEFENPurchase) == 0)
                            this.ALDEFENPosResult.PurchaseTypesDictionary = Common.ConvertPurchaseTypes(posMsg.getString(57));
                        this.DataReceived = true;
                        this.PcPosMsgResult = this.Channel.PosMsg;
                        this.ALDEFENMsgState = MsgState.End;
                    }
                    else if (posMsg.hasField(3) && posMsg.getString(3) == Common.SSPQRresult)
                    {
                        this.DataReceived = true;
                        this.PcPosMsgResult = this.Channel.PosMsg;
                        this.ALDEFENMsgState = MsgState.End;
                        this.ALDEFENTransactionType = TransactionType.QRTransaction;
                    }
                    else
                        this.ALDEFENMsgState = MsgState.ResultReceived;
                    PcPosMsg ackPosMsg = this.CreateAckPcPosMsg(this.Pack, posMsg);
                    try
                    {
                        this.Channel.send(ackPosMsg);
                    }
                    catch (Exception ex)
                    {
                        this.ALDEFENPosResult.ResponseDescription = ex.Message;
                        return this.ALDEFENPosResult;
                    }
                    return null;
                }
                // Sync, result received: the reply is kept and the state set to End, but
                // DataReceived stays false, so the wait ends only when the end-of-transmission
                // reply arrives or a timer fires.
                if (this.AsyncType == AsyncType.Sync && this.ALDEFENMsgState == MsgState.ResultReceived)
                {
                    this.PcPosMsgResult = this.Channel.PosMsg;
                    this.ALDEFENMsgState = MsgState.End;
                    PcPosMsg ackPosMsg = this.CreateAckPcPosMsg(this.Pack, posMsg);
                    try
                    {
                        this.Channel.send(ackPosMsg);
                    }
                    catch (Exception ex)
                    {
                        this.ALDEFENPosResult.ResponseDescription = ex.Message;
                        return this.ALDEFENPosResult;
                    }
                    return null;
                }
                // Sync end of transmission after End releases the wait, which then converts
                // PcPosMsgResult.
                if (this.AsyncType == AsyncType.Sync && this.ALDEFENMsgState == MsgState.End && posMsg.hasField(39) && posMsg.getString(39) == Common.SSPEOTRes)
                {
                    this.DataReceived = true;
                    return null;
                }
                // Async, result received: the reply is kept and acked; it is delivered when the
                // end-of-transmission reply arrives.
                if (this.AsyncType == AsyncType.Async && this.ALDEFENMsgState == MsgState.ResultReceived)
                {
                    this.PcPosMsgResult = this.Channel.PosMsg;
                    this.ALDEFENMsgState = MsgState.End;
                    PcPosMsg ackPosMsg = this.CreateAckPcPosMsg(this.Pack, posMsg);
                    try
                    {
                        this.Channel.send(ackPosMsg);
                    }
                    catch (Exception ex)
                    {
                        this.ALDEFENPosResult.ResponseDescription = ex.Message;
                        return this.ALDEFENPosResult;
                    }
                    return null;
                }
                // Async, card swiped: moves to ResultReceived, reads purchase types from field 57
                // for purchase-swiped and payment service replies, notes a QR result, acks, and
                // then raises ALDEFENCardSwiped through CardSwipedReceived.
                if (this.AsyncType == AsyncType.Async && this.ALDEFENMsgState == MsgState.CardSwiped)
                {
                    this.ALDEFENMsgState = MsgState.ResultReceived;
                    if (posMsg.hasField(3) && (posMsg.getString(3) == Common.ALDEFENPurchaseSwiped || posMsg.getString(3) == Common.ALDEFENPaymentServiceResult))
                    {
                        this.ALDEFENPosResult.PurchaseTypesDictionary = Common.ConvertPurchaseTypes(posMsg.getString(57));
                    }
                    if (posMsg.hasField(3) && posMsg.getString(3) == Common.SSPQRresult)
                    {
                        this.ALDEFENTransactionType = TransactionType.QRTransaction;
                    }
                    PcPosMsg ackPosMsg = this.CreateAckPcPosMsg(this.Pack, posMsg);
                    try
                    {
                        this.Channel.send(ackPosMsg);
                    }
                    catch (Exception ex)
                    {
                        this.ALDEFENPosResult.ResponseDescription = ex.Message;
                        return this.ALDEFENPosResult;
                    }
                    this.CardSwipedReceived(posMsg);
                    return null;
                }
                // Async end of transmission: converts and delivers the kept PcPosMsgResult.
                if (this.AsyncType == AsyncType.Async && this.ALDEFENMsgState == MsgState.End && posMsg.hasField(39) && posMsg.getString(39) == Common.SSPEOTRes)
                {
                    this.DataReceived = true;
                    this.PosResultReceived(this.PcPosMsgResult, true);
                    return null;
                }

                // Any other message ends the exchange with the state back at Start rather than
                // End, delivering it in Async mode or keeping Channel.PosMsg in Sync mode.
                this.DataReceived = true;

                this.ALDEFENMsgState = MsgState.Start;
                if (this.AsyncType == AsyncType.Async)
                    this.PosResultReceived(posMsg, true);
                else
                    this.PcPosMsgResult = this.Channel.PosMsg;
            }
            catch (Exception)
            {
                // Errors while handling a message leave a fresh result with code 100.
                ALDEFENPosResult = new PosResult { ResponseCode = "100" };
                this.ALDEFENPosResult.ResponseDescription = Common.GetResponseMessage(this._language, this.ALDEFENPosResult.ResponseCode);
                return null;
            }
            return null;
        }
    }
}

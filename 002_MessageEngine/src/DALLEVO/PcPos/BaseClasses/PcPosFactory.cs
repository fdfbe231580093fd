/*
 * Serves as the COM-visible entry point to a card terminal. It holds at most one transport, serial
 * or network, and forwards each request to the one that _mediaType selects. SetCom or SetLan
 * chooses the transport and discards the other. Initialization then passes language, timeout and
 * async mode to it, which lets the transport build its channel, and hooks this object's CardSwiped
 * and PosResultReceived events onto it. The request methods return the transport's PosResult, or
 * null when _mediaType matches neither transport. The two purchase starters also log results that
 * carry a terminal id, and Dispose tears down only the selected transport.
 */
using log4net;
using log4net.Config;
using log4net.Repository;
using MessageEngine;
using DALLEVO.PcPos.Infrastructure;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace DALLEVO.PcPos.BaseClasses
{
    /// <summary>
    /// COM registration: the Guid and ProgId identify the class to COM clients, AutoDispatch
    /// exposes it through late-bound IDispatch, and ComSourceInterfaces lists the interfaces COM
    /// uses for events.
    /// </summary>
    [Guid("E34FF72F-040D-4EB7-BC9E-DE28ACF72EE8")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ProgId("IXROVIK.PcPosFactory")]
    [ComSourceInterfaces(typeof(IPcPosFactoryEventBase), typeof(IPcPosFactory))]
    [ComVisible(true)]
    public class PcPosFactory : IDisposable
    {
        #region Ctor

        public string SSPQRFlag = null;
        /// <summary>
        /// Named logger taken in the constructor; it records Initialization calls and purchase
        /// results that carry a terminal id.
        /// </summary>
        private ILog log;
        /// <summary>
        /// Configures log4net from log4net.config. That is a relative path, so it resolves against
        /// the process's current directory, not the library folder. Every factory instance
        /// reconfigures the same entry-assembly repository, or the library's own where the process
        /// has no entry assembly (a native COM host).
        /// </summary>
        public PcPosFactory()
        {
            ILoggerRepository Repository = LogManager.GetRepository(Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly());
            XmlConfigurator.Configure(Repository, new System.IO.FileInfo("log4net.config"));
            log = LogManager.GetLogger("DALLEVO_LOG");
        }

        #endregion

        #region Variable
        
        /// <summary>
        /// After any SetCom or SetLan call, at most one of these two is non-null, because each
        /// setter nulls the other field. Both start null, so nothing is wired until a setter runs.
        /// </summary>
        private AldefenNetwork _network;
        private AldefenCom _com;
        /// <summary>
        /// These hold the last values passed to Initialization and are read only there. A transport
        /// created by a later SetCom or SetLan does not receive them until Initialization is called
        /// again.
        /// </summary>
        private ResponseLanguage _language;
        private int _timeout;
        private AsyncType _asyncType;
        /// <summary>
        /// Written only by SetCom and SetLan. Every request method compares it with Com, then
        /// Network, and falls through to null when it matches neither.
        /// </summary>
        private MediaType _mediaType;
        private int TransactionState;

        #endregion

        #region Events

        /// <summary>
        /// Both transports receive the delegate these events hold at the moment Initialization
        /// runs, so handlers should be attached before that call; handlers added later reach the
        /// terminal only after the next Initialization.
        /// </summary>
        public event ALDEFENCardSwipedDelegate CardSwiped;
        public event ALDEFENPosResultReceivedDelegate PosResultReceived;

        #endregion

        #region Method

        /// <summary>
        /// Applies the settings to whichever transport exists. Called before SetCom or SetLan, it
        /// only stores them, and no setter applies them later, so a setter must come first.
        /// </summary>
        public void Initialization(ResponseLanguage language, int timeout, AsyncType asyncType)
        {
            _language = language;
            _timeout = timeout;
            _asyncType = asyncType;
            if (_com != null)
            {
                // The transport's Initialization builds a channel only when it has none, so
                // repeated calls keep the existing channel.
                _com.Initialization(_language, _timeout, _asyncType);
                // Removing before adding means a repeated Initialization with unchanged
                // subscribers does not attach the same handlers twice. With no subscribers the
                // delegate is null, and both lines change nothing.
                _com.ALDEFENCardSwiped -= CardSwiped;
                _com.ALDEFENCardSwiped += CardSwiped;
                _com.ALDEFENPosResultReceived -= PosResultReceived;
                _com.ALDEFENPosResultReceived += PosResultReceived;
                log.Info($"Method : Initialization in com, Timeout : {_timeout}, Language : " +
                    $"{_language}, AsyncType : {_asyncType}");
            }

            if (_network != null)
            {
                // Same wiring as the serial branch; after a setter has run, only one of the two
                // branches finds a transport.
                _network.Initialization(_language, _timeout, _asyncType);
                _network.ALDEFENCardSwiped -= CardSwiped;
                _network.ALDEFENCardSwiped += CardSwiped;
                _network.ALDEFENPosResultReceived -= PosResultReceived;
                _network.ALDEFENPosResultReceived += PosResultReceived;
                log.Info($"Method : Initialization in network, Timeout : {_timeout}, Language : " +
                    $"{_language}, AsyncType : {_asyncType}");
            }
        }

        /// <summary>
        /// Selects the network transport and drops the serial one (disposed first while its port is
        /// open), so a later Dispose acts only on the network side. Reusing an existing instance keeps
        /// its channel; SetIpPort marks it for re-initialization only when the address differs.
        /// Returns true whenever a transport exists.
        /// </summary>
        public bool SetLan(string ip)
        {
            // The null-conditional chain yields null, not true, when there is no serial transport
            // or it has no channel yet, so such a transport is dropped without its Dispose
            // running.
            if (_com?.Channel?.isConnected() == true)
                _com.Dispose();
            _com = null;
            // _mediaType switches to Network before the transport exists; the branches below
            // always create or reuse one, so the field and the transport agree when the method
            // returns.
            _mediaType = MediaType.Network;
            bool isFilled = false;
            if (_network == null)
            {
                // The port always comes from Common.AldeFenPort; only the address is supplied by the
                // caller.
                _network = new AldefenNetwork(ip);
                isFilled = true;
            }
            else if (_network != null)
            {
                // A changed address only sets ReInitialization. The existing channel object is not
                // replaced, because the transport's Initialization builds one only when Channel is
                // null. The same address sets ReInitialization to false.
                _network.SetIpPort(ip);
                isFilled = true;
            }

            if (_network == null)
            {
                return false;
            }

            return isFilled;
        }

        /// <summary>
        /// Serial counterpart of SetLan: it drops the network transport (disposed first while it is
        /// connected). The baud rate is fixed at 19200, so only the port name varies.
        /// </summary>
        public bool SetCom(string comPort)
        {
            int baudRate = 19200;
            // As in SetLan, the network transport is disposed only when it has a channel that
            // reports a connection; otherwise it is just dropped.
            if (_network?.Channel?.isConnected() == true)
                _network.Dispose();
            _network = null;
            // Set before the transport exists; the branches below always leave _com non-null, so
            // isFilled ends true and the method returns true.
            _mediaType = MediaType.Com;
            bool isFilled = false;
            if (_com == null)
            {
                _com = new AldefenCom(comPort, baudRate);
                isFilled = true;
            }
            else if (_com != null)
            {
                // SetComPort compares port name and baud rate. Since the rate is always 19200
                // here, only a different port name, such as COM3 to COM4, sets ReInitialization.
                _com.SetComPort(comPort, baudRate);
                isFilled = true;
            }

            if (_com == null)
                return false;
            return isFilled;
        }

        #region متدها

        /// <summary>
        /// Each request method below follows this shape: the first matching _mediaType branch
        /// forwards the call unchanged, and null is returned when neither matches, so callers must
        /// check for null.
        /// </summary>
        public PosResult PaymentServiceRequest()
        {
            if (_mediaType == MediaType.Com)
                return _com.PaymentServiceRequest();
            else if (_mediaType == MediaType.Network)
                return _network.PaymentServiceRequest();
            return null;
        }

        public PosResult PaymentServiceSendAmount(string mainAmount, string amounts, string additionalData, string referenceData)
        {
            if (_mediaType == MediaType.Com)
                return _com.PaymentServiceSendAmount(mainAmount, amounts, additionalData, referenceData);
            else if (_mediaType == MediaType.Network)
                return _network.PaymentServiceSendAmount(mainAmount, amounts, additionalData, referenceData);
            return null;
        }

        public PosResult Balance()
        {
            if (_mediaType == MediaType.Com)
                return _com.Balance();
            else if (_mediaType == MediaType.Network)
                return _network.Balance();
            return null;
        }

        public PosResult Inquiry(string rrnBuff)
        {
            if (_mediaType == MediaType.Com)
                return _com.Inquiry(rrnBuff);
            else if (_mediaType == MediaType.Network)
                return _network.Inquiry(rrnBuff);
            return null;
        }

        public PosResult PrintLastReciept()
        {
            if (_mediaType == MediaType.Com)
                return _com.printLastReciept();
            else if (_mediaType == MediaType.Network)
                return _network.printLastReciept();
            return null;
        }

        public PosResult PosStarterPurchaseInit()
        {
            if (_mediaType == MediaType.Com)
                return _com.PosStarterPurchaseInit();
            else if (_mediaType == MediaType.Network)
                return _network.PosStarterPurchaseInit();
            return null;
        }

        /// <summary>
        /// Forwards to the transport's WaitForResult; this method neither waits nor applies a
        /// timeout itself.
        /// </summary>
        public PosResult PosWaitForResult()
        {
            if (_mediaType == MediaType.Com)
                return _com.WaitForResult();
            else if (_mediaType == MediaType.Network)
                return _network.WaitForResult();
            return null;
        }

        public PosResult PosStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData,
            int purchaseType, string ValidTerminalID = null, string PurchaseID = null, string ReserveData = null,
            int ReserveFlag = -1, string Amount_Iban = null, long totalAmount = -1)
        {
            // This placeholder is replaced by the transport's result on both branches and is never
            // returned. The method still returns null when _mediaType matches neither.
            PosResult resultPos = new PosResult();
            if (_mediaType == MediaType.Com)
            {
                // The optional arguments go through untouched, including the null and -1 defaults;
                // their meaning is left to the transport.
                resultPos = _com.PosStarterPurchase(mainAmount, amounts, additionalData, referenceData, purchaseType,
                     ValidTerminalID, PurchaseID, ReserveData, ReserveFlag, Amount_Iban, totalAmount);
                // Only results carrying a non-empty terminal id are logged; the result is returned
                // either way.
                if (resultPos != null && !string.IsNullOrEmpty(resultPos.TerminalId))
                {
                    log.Info($"Method : PosStarterPurchase Called and result = {resultPos.ToString()}");
                }
                return resultPos;
            }
            else if (_mediaType == MediaType.Network)
            {
                resultPos = _network.PosStarterPurchase(mainAmount, amounts, additionalData, referenceData, purchaseType,
                     ValidTerminalID, PurchaseID, ReserveData, ReserveFlag, Amount_Iban, totalAmount);
                if (!string.IsNullOrEmpty(resultPos.TerminalId))
                {
                    log.Info($"Method : PosStarterPurchase Called and result = {resultPos.ToString()}");
                }
                return resultPos;
            }
            return null;
        }

        /// <summary>
        /// Unlike PosStarterPurchase, the QR variants pass results straight through without
        /// logging.
        /// </summary>
        public PosResult PosStarterPurchase_QR(string mainAmount, string amounts, string additionalData, string referenceData, int purchaseType, string QRCode, string ValidTerminalID = null, string PurchaseID = null)
        {
            if (_mediaType == MediaType.Com)
                return _com.PosStarterPurchase_QR(mainAmount, amounts, additionalData, referenceData, purchaseType, QRCode, ValidTerminalID, PurchaseID);
            else if (_mediaType == MediaType.Network)
                return _network.PosStarterPurchase_QR(mainAmount, amounts, additionalData, referenceData, purchaseType, QRCode, ValidTerminalID, PurchaseID);
            return null;
        }

        public PosResult PcStarterPurchase(string mainAmount, string amounts, string additionalData, string referenceData,
            string ValidTerminalID = null, string PurchaseID = null, string ReserveData = null, 
            int ReserveFlag = -1, string Amount_Iban = null, long totalAmount = -1)
        {
            // As in PosStarterPurchase, the placeholder is always replaced or discarded, and only
            // results with a terminal id are logged.
            PosResult resultPos = new PosResult();
            if (_mediaType == MediaType.Com)
            {
                resultPos = _com.PcStarterPurchase(mainAmount, amounts, additionalData, referenceData,
                    ValidTerminalID, PurchaseID, ReserveData, ReserveFlag, Amount_Iban, totalAmount);
                if (!string.IsNullOrEmpty(resultPos.TerminalId))
                {
                    log.Info($"Method : PcStarterPurchase Called and result = {resultPos.ToString()}");
                }
                return resultPos;

            }
            else if (_mediaType == MediaType.Network)
            {
                resultPos =_network.PcStarterPurchase(mainAmount, amounts, additionalData, referenceData,
                     ValidTerminalID, PurchaseID, ReserveData, ReserveFlag, Amount_Iban, totalAmount);
                // The network branch here checks for null before reading TerminalId, so a null
                // result is returned without logging.
                if (resultPos != null)
                    if (!string.IsNullOrEmpty(resultPos.TerminalId))
                    {
                        log.Info($"Method : PcStarterPurchase Called and result = {resultPos.ToString()}");
                    }
                return resultPos;

            }
                return null;
        }

        public PosResult PcStarterPurchase_QR(string mainAmount, string amounts, 
            string additionalData, string referenceData, string QRCode, string ValidTerminalID = null, string PurchaseID = null)
        {
            if (_mediaType == MediaType.Com)
                return _com.PcStarterPurchase_QR(mainAmount, amounts, additionalData, referenceData, QRCode, ValidTerminalID, PurchaseID);
            if (_mediaType == MediaType.Network)
                return _network.PcStarterPurchase_QR(mainAmount, amounts, additionalData, referenceData, QRCode, ValidTerminalID, PurchaseID);
            return null;
        }

        public PosResult PcStarterInquery_QR(string QRCode)
        {
            if (_mediaType == MediaType.Com)
                return _com.PcStarterinquery_QR(QRCode);
            if (_mediaType == MediaType.Network)
                return _network.PcStarterinquery_QR(QRCode);
            return null;
        }

        /// <summary>
        /// این متد دستوری برای استعلام یک فاکتور و یا فاکتورهای پرداخت را اراده می کند
        /// </summary>
        /// <param name="billIds">این آرگومان برای ارائه دسته ای از شماره فاکتورها جهت درخواست از دستگاه کارتخوان دریافت می شود</param>
        /// <param name="paymentIds">این آرگومان برای ارائه دسته ای از شماره پرداخت ها جهت درخواست از دستگاه کارتخوان دریافت می شود</param>
        /// <returns></returns>
        public PosResult GetBillProperties(string billIds, string paymentIds)
        {
            // Both id lists are passed on as single strings, without parsing or checking here.
            if (_mediaType == MediaType.Com)
                return _com.GetBillProperties(billIds, paymentIds);
            if (_mediaType == MediaType.Network)
                return _network.GetBillProperties(billIds, paymentIds);
            return null;
        }

        public PosResult GetGenerateBill()
        {
            if (_mediaType == MediaType.Com)
                return _com.GetGenerateBill();
            if (_mediaType == MediaType.Network)
                return _network.GetGenerateBill();
            return null;
        }

        public PosResult BillPayment(string billId, string paymentId, string additionalData, string referenceData)
        {
            if (_mediaType == MediaType.Com)
                return _com.BillPayment(billId, paymentId, additionalData, referenceData);
            if (_mediaType == MediaType.Network)
                return _network.BillPayment(billId, paymentId, additionalData, referenceData);
            return null;
        }

        public PosResult BillRequest()
        {
            if (_mediaType == MediaType.Com)
                return _com.BillRequest();
            if (_mediaType == MediaType.Network)
                return _network.BillRequest();
            return null;
        }

        public PosResult MCIBillInquery(string mciNumber, PhoneBillType mciBillType)
        {
            if (_mediaType == MediaType.Com)
                return _com.MCIBillInquery(mciNumber, mciBillType);
            if (_mediaType == MediaType.Network)
                return _network.MCIBillInquery(mciNumber, mciBillType);
            return null;
        }

        public PosResult MCIBillPayment(string mciNumber, PhoneBillType mciBillType, string additionalData, string referenceData)
        {
            if (_mediaType == MediaType.Com)
                return _com.MCIBillPayment(mciNumber, mciBillType, additionalData, referenceData);
            if (_mediaType == MediaType.Network)
                return _network.MCIBillPayment(mciNumber, mciBillType, additionalData, referenceData);
            return null;
        }

        public PosResult MCIBillRequest()
        {
            if (_mediaType == MediaType.Com)
                return _com.MCIBillRequest();
            if (_mediaType == MediaType.Network)
                return _network.MCIBillRequest();
            return null;
        }

        public PosResult PinCharge(string additionalData, string referenceData)
        {
            if (_mediaType == MediaType.Com)
                return _com.PinCharge(additionalData, referenceData);
            if (_mediaType == MediaType.Network)
                return _network.PinCharge(additionalData, referenceData);
            return null;
        }

        public PosResult TopupCharge(string mobileNumber, string additionalData, string referenceData)
        {
            if (_mediaType == MediaType.Com)
                return _com.TopupCharge(mobileNumber, additionalData, referenceData);
            if (_mediaType == MediaType.Network)
                return _network.TopupCharge(mobileNumber, additionalData, referenceData);
            return null;
        }

        /// <summary>
        /// All eight report arguments pass through unchanged; dates and times are not validated
        /// here.
        /// </summary>
        public PosResult GetReport(ReportAction reportAction, ReportFilterType reportFilterType, string reportFromDate, string reportToDate,
                                   string serialId, string terminalPin, string fromTime, string toTime)
        {
            if (_mediaType == MediaType.Com)
                return _com.GetReport(reportAction, reportFilterType, reportFromDate, reportToDate, serialId, terminalPin, fromTime, toTime);
            if (_mediaType == MediaType.Network)
                return _network.GetReport(reportAction, reportFilterType, reportFromDate, reportToDate, serialId, terminalPin, fromTime, toTime);
            return null;
        }

        public PosResult GetAuthorizedOperations()
        {
            if (_mediaType == MediaType.Com)
                return _com.GetAuthorizedOperations();
            if (_mediaType == MediaType.Network)
                return _network.GetAuthorizedOperations();
            return null;
        }

        /// <summary>
        /// Forwarded like the others; a missing transport gives null here, not a failed test
        /// result.
        /// </summary>
        public PosResult ConnectionTest()
        {
            if (_mediaType == MediaType.Com)
                return _com.ConnectionTest();
            if (_mediaType == MediaType.Network)
                return _network.ConnectionTest();
            return null;
        }

        /// <summary>
        /// The public name TerminalID maps to the transports' GetTerminalNumber.
        /// </summary>
        public PosResult TerminalID()
        {
            if (_mediaType == MediaType.Com)
                return _com.GetTerminalNumber();
            if (_mediaType == MediaType.Network)
                return _network.GetTerminalNumber();
            return null;
        }

        public PosResult TCIBillInquery(string phoneNumber, PhoneBillType phoneBillType)
        {
            if (_mediaType == MediaType.Com)
                return _com.TCIBillInquery(phoneNumber, phoneBillType);
            if (_mediaType == MediaType.Network)
                return _network.TCIBillInquery(phoneNumber, phoneBillType);
            return null;
        }

        public PosResult TCIBillPayment(string phoneNumber, PhoneBillType phoneBillType, string additionalData, string referenceData)
        {
            if (_mediaType == MediaType.Com)
                return _com.TCIBillPayment(phoneNumber, phoneBillType, additionalData, referenceData);
            if (_mediaType == MediaType.Network)
                return _network.TCIBillPayment(phoneNumber, phoneBillType, additionalData, referenceData);
            return null;
        }

        public PosResult TCIBillRequest()
        {
            if (_mediaType == MediaType.Com)
                return _com.TCIBillRequest();
            if (_mediaType == MediaType.Network)
                return _network.TCIBillRequest();
            return null;
        }

        #endregion


        /// <summary>
        /// Reads the selected transport's ALDEFENTransactionType field rather than sending a
        /// request; TransactionType.None stands for no matching _mediaType.
        /// </summary>
        public TransactionType GetTransactionType()
        {
            if (_mediaType == MediaType.Com)
                return _com.ALDEFENTransactionType;
            if (_mediaType == MediaType.Network)
                return _network.ALDEFENTransactionType;
            return TransactionType.None;
        }

        /// <summary>
        /// با استفاده از این روش اگر دیگر نیاز به اتصال نداشته باشیم میتوانیم دستگاه را ریستکنیم
        /// </summary>
        public void Dispose()
        {
            // Only the currently selected transport is disposed; one dropped by an earlier SetCom
            // or SetLan was disposed there if it still held its port or connection.
            if (_mediaType == MediaType.Com)
                _com.Dispose();
            // Neither field is cleared, so a second Dispose reaches the same transport again. When
            // the earlier call completed, Channel is null and the channel part is skipped.
            if (_mediaType == MediaType.Network)
                _network.Dispose();
        }
        #endregion

    }
}

/*
 * Runs one card sale at a time on a bank payment terminal whose brand and link (serial port or
 * LAN) come from the AppStates settings. SetPosASync replaces the shared PosRequest, marks it
 * "inprogress" and starts the matching bank handler on a thread-pool task, then returns at once,
 * so callers follow the sale by reading PosRequest. Each handler first releases the previous
 * device through DisposePos. It then drives the terminal through that bank's library or a raw TCP
 * socket, flattens the reply into a string dictionary, logs it, and writes status, error flag,
 * completion and card details onto the request it started with. InterpretPosError turns bank error
 * codes into shared status strings. CancelPos and DisposePos act on whichever device field matches
 * the configured type, and a lock makes DisposePos run on one thread at a time.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using ValviNex.Models;
using System.Threading;
using System.Threading.Tasks;
using PosInterface;
using PcPosClassLibrary;
using POS_PC_v3;
using Sadad.PcPos.Core;
using DALLEVO.PcPos.BaseClasses;
using DALLEVO.PcPos.Infrastructure;
using Microsoft.Extensions.Logging;

namespace ValviNex.Services;

/// <summary>
/// Keeps one current request and one device reference per bank. Handlers share these fields, so
/// each sale begins by releasing what the previous sale left open.
/// </summary>
public class PosService
{
    /// <summary>
    /// Supplies the AppStates key/value settings that SetConfigs reads.
    /// </summary>
    private readonly AppStaticsService _appStaticsService;

    private readonly ILogger<PosService> _logger;

    /// <summary>
    /// The latest sale's request, null until the first SetPosASync call. Handlers compare their
    /// captured copy with it by reference to tell whether their sale is still the current one.
    /// </summary>
    private PosRequest? _posRequest;

    /// <summary>
    /// Read-only view for callers polling a sale; null before any sale has started.
    /// </summary>
    public PosRequest? PosRequest => _posRequest;

    /// <summary>
    /// Configured terminal name. It picks the handler in SetPosASync, the code table in
    /// InterpretPosError and the branch in CancelPos and DisposePos.
    /// </summary>
    private string _posType;
    /// <summary>
    /// Serial port name made of "com" plus the configured number, for example "4" becomes "com4".
    /// Only the serial Pasargad handler uses it, after upper-casing.
    /// </summary>
    private string _posComPort;
    /// <summary>
    /// Terminal host for the LAN handlers (Saman on LAN, Pasargad on LAN, Mellat, Parsian, Sadad,
    /// Asan Pardakht).
    /// </summary>
    private string _posIp;
    /// <summary>
    /// Port kept as text and parsed by each handler: Int16 for Mellat, Int32 elsewhere. Sadad and
    /// Asan Pardakht write a default back into it when it is blank.
    /// </summary>
    private string _posIpPort;
    /// <summary>
    /// "lan" selects network mode for Saman and Pasargad, and any other value selects the serial
    /// port. The other banks always use the network.
    /// </summary>
    private string _posConnection;

    // Saman fields
    private DALLEVO.PcPos.BaseClasses.PcPosFactory? _posSaman;

    // PasargadPos fields
    private PcPosClassLibrary.PCPOS? _posPasargad;

    // Mellat fields
    private POS_PC_v3.Transaction? _posMellat;

    // Sadad fields
    private PcPosBusiness? _posSadad;

    /// <summary>
    /// Result of Sadad's CheckDeviceType probe, taken on the first Sadad sale of this service
    /// instance.
    /// </summary>
    private DeviceType _posSadaDeviceType;

    /// <summary>
    /// Once true, later Sadad sales skip the CheckDeviceType probe and keep the stored result.
    /// </summary>
    private bool _posSadadDeviceTypeIsSetAlready;

    // Asan Pardakht fields
    private PosInterface.PCPos? _posAsanPardakht;

    // Parsian fields
    private Thread? _parsianTReader;
    /// <summary>
    /// TCP connection to the Parsian terminal. A new sale or ParsianCancel closes and replaces it,
    /// and DisposePos closes it and sets it to null.
    /// </summary>
    private TcpClient? _parsianClient;


    /// <summary>
    /// Makes DisposePos run on one thread at a time, because handler threads, device callbacks and
    /// cancel calls can all reach it at once.
    /// </summary>
    private readonly object _posDisposeLock = new object();

    /// <summary>
    /// Reads the configuration right away, so a sale can start without a separate setup call.
    /// </summary>
    public PosService(ILogger<PosService> logger, AppStaticsService appStaticsService)
    {
        _appStaticsService = appStaticsService;
        _logger = logger;
        SetConfigs();
    }

    #region SetPos

    /// <summary>
    /// Each setting takes its AppStates value, or a default when the key is missing or the value is
    /// blank. Defaults are "pasargad", "lan", port "7000" and "com1"; a posComPort of "3" gives
    /// "com3". DisposePos picks what to release by the current _posType, so calling this again with
    /// a new type also changes which open device a later release acts on.
    /// </summary>
    public void SetConfigs()
    {
        // A blank or missing posType becomes "pasargad". SetPosASync, InterpretPosError and
        // CancelPos also treat a blank type as Pasargad.
        _posType = _appStaticsService.AppStates.ContainsKey("posType") && !string.IsNullOrWhiteSpace(_appStaticsService.AppStates["posType"]) ? _appStaticsService.AppStates["posType"] : "pasargad";

        _posConnection = _appStaticsService.AppStates.ContainsKey("posConnection") && !string.IsNullOrWhiteSpace(_appStaticsService.AppStates["posConnection"]) ? _appStaticsService.AppStates["posConnection"] : "lan";

        // The "com" prefix is added here, so the stored setting holds only the port number.
        _posComPort = _appStaticsService.AppStates.ContainsKey("posComPort") && !string.IsNullOrWhiteSpace(_appStaticsService.AppStates["posComPort"]) ? "com" + _appStaticsService.AppStates["posComPort"] : "com1";

        _posIpPort = _appStaticsService.AppStates.ContainsKey("posIpPort") && !string.IsNullOrWhiteSpace(_appStaticsService.AppStates["posIpPort"]) ? _appStaticsService.AppStates["posIpPort"] : "7000";

        _posIp = _appStaticsService.AppStates.ContainsKey("posIp") && !string.IsNullOrWhiteSpace(_appStaticsService.AppStates["posIp"]) ? _appStaticsService.AppStates["posIp"] : "192.168.1.2";
    }


    /// <summary>
    /// CALL POS
    /// </summary>
    public bool SetPosASync(PosRequestApiDto posRequestApiDto)
    {
        // Each call replaces the request object. Every bank handler keeps the request it started
        // with and drops its outcome once a later sale has replaced it, so a late result from an
        // earlier sale is never written into the newest request nor releases its device.
        _posRequest = new PosRequest
        {
            RequestId = posRequestApiDto.RequestId,
            Amount = posRequestApiDto.Amount,
            PosResponse = new PosResponse(),
            PosStatus = "inprogress",
        };

        // The first matching type wins. An unknown type takes the final else and runs the serial
        // Pasargad handler, yet InterpretPosError maps its codes to plain "error" and DisposePos
        // has no branch for it.
        if (string.IsNullOrWhiteSpace(_posType) || _posType == "pasargad")
        {
            // Any connection value other than "lan" means the serial, event-driven Pasargad sale.
            // "lan" means the blocking network sale.
            if (_posConnection != "lan")
            {
                // None of these tasks is awaited. The method returns before the terminal answers,
                // and the outcome reaches callers only through PosRequest.
                Task.Run(PasargadAsync);
            }
            else
            {
                Task.Run(PasargadLanASync);
            }
        }
        else if (_posType == "mellat")
        {
            Task.Run(() => MellatAsync());
        }
        else if (_posType == "saman")
        {
            // SamanAsync returns a Task, which is discarded here. Its own try/catch must record
            // any failure on the request, because nothing observes that Task.
            Task.Run(() => { _ = SamanAsync(); });
        }
        else if (_posType == "parsian")
        {
            // ParsianLan only sends the request and starts a reader thread, so this task ends long
            // before the sale does.
            Task.Run(ParsianLan);
        }
        else if (_posType == "sadad")
        {
            Task.Run(SadadAsync);
        }
        else if (_posType == "ap")
        {
            Task.Run(AsanPardakhtLanAsync);
        }
        else
        {
            Task.Run(PasargadAsync);
        }

        // Always true. It only means a handler was started; the sale's result comes later through
        // PosRequest.
        return true;
    }

    /// <summary>
    /// Opens a Saman factory on serial or LAN, subscribes to its result event and starts the
    /// purchase. The method itself has no await, and the answer arrives later through
    /// PosResultReceived.
    /// </summary>
    public async Task SamanAsync()
    {
        // The captured request is what the event lambda and the catch compare with the current
        // one, so a result or failure is applied only to the sale it belongs to.
        var posRequest = _posRequest;
        try
        {
            // Releases the previous sale's device before creating a new factory, because
            // DisposePos acts on the shared field the next line overwrites.
            DisposePos();

            _posSaman = new PcPosFactory();
            if (_posConnection != "lan")
            {
                _posSaman.SetCom(_posComPort);
            }
            else
            {
                _posSaman.SetLan(_posIp);
            }

            // Subscribed before the purchase starts so no result can be missed. The reference
            // check drops events raised for a sale that a later SetPosASync has replaced.
            _posSaman.PosResultReceived += result => { if (posRequest == _posRequest) PosSamanPosResultReceived(result); };

            // AsyncType.Async makes the purchase call return without waiting, which is why the
            // outcome is taken from the event rather than a return value.
            _posSaman.Initialization(ResponseLanguage.Farsi, 80, AsyncType.Async);

            // The amount is floored and formatted with the invariant culture, for example 12500.75
            // becomes "12500". The current Unix time in seconds is passed as the fourth argument.
            _posSaman.PcStarterPurchase(Math.Floor(_posRequest.Amount).ToString(CultureInfo.InvariantCulture), string.Empty, string.Empty, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), string.Empty, string.Empty, string.Empty, -1, string.Empty, -1);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "set_pos");
            // A replaced sale leaves the newer request and whatever device it opened untouched.
            if (posRequest != _posRequest) return;

            // Any exception in setup or in starting the purchase counts as a connection failure,
            // and the device is released.
            _posRequest.PosStatus = "error_pos_connection";
            _posRequest.HasError = true;
            _posRequest.Completed = true;
            DisposePos();
        }
    }

    /// <summary>
    /// Runs only through the guarded event lambda, so _posRequest is still the request this factory
    /// was opened for.
    /// </summary>
    private void PosSamanPosResultReceived(DALLEVO.PcPos.Infrastructure.PosResult result)
    {
        var response = new Dictionary<string, string>();

        response.Add("Date", result.TxnDate);

        response.Add("TransactionStatus", result.ResponseCode);

        // Only "00", "0" and "000" mean success. Any other code, including null, is an error and
        // becomes the ErrorCode that InterpretPosError maps.
        if (result.ResponseCode == "00" || result.ResponseCode == "0" || result.ResponseCode == "000")
        {
            response.Add("HasError", "false");
            response.Add("ErrorCode", string.Empty);
        }
        else
        {
            response.Add("HasError", "true");
            response.Add("ErrorCode", result.ResponseCode);
        }
        response.Add("ErrorMessage", result.ResponseDescription);
        // Reports the requested amount floored, not an amount read back from the terminal.
        response.Add("Amount", Math.Floor(_posRequest.Amount).ToString(CultureInfo.InvariantCulture));
        response.Add("CardNumber", result.CardNumberMask);
        // The Saman result supplies no merchant code here, so "NA" fills the slot.
        response.Add("MerchantCode", "NA");
        response.Add("TerminalCode", result.TerminalId);
        response.Add("SequenceNumber", result.SerialId);
        response.Add("ReferenceNumber", result.TraceNumber);


        // The whole flattened reply, including the masked card number, is written to the log as
        // JSON.
        _logger.LogInformation("set_pos response: {0}", JsonConvert.SerializeObject(response));

        // The same pattern follows in every handler. On error the mapped status is stored; on
        // success the card, reference and terminal fields are copied. PosResponse.Amount always
        // takes the requested amount, not the terminal's figure.
        if (response["HasError"] == "true")
        {
            _posRequest.PosStatus = InterpretPosError(response["ErrorCode"]);
            _posRequest.HasError = true;
            _posRequest.Completed = true;
        }
        else
        {
            _posRequest.PosStatus = "success";
            _posRequest.HasError = false;
            _posRequest.Completed = true;
            _posRequest.PosResponse.Pan = response["CardNumber"];
            _posRequest.PosResponse.Rrn = response["ReferenceNumber"];
            _posRequest.PosResponse.TerminalId = response["TerminalCode"];
            _posRequest.PosResponse.Amount = _posRequest.Amount;
            _posRequest.PosResponse.TransactionDate = response["Date"];
            _posRequest.PosResponse.TrackingCode = response["SequenceNumber"];
        }

        // The device is released after every result, so each sale starts with a fresh factory.
        DisposePos();
    }

    /// <summary>
    /// Runs a Mellat sale as one blocking TCP/IP call and maps the returned result. The method has
    /// no await, so it holds the task's thread until the terminal answers or a timeout throws.
    /// </summary>
    public async void MellatAsync(decimal amount = 0)
    {
        var posRequest = _posRequest;
        try
        {
            DisposePos();

            // Timeouts are 180000 ms (3 minutes) for the read and 60000 ms (1 minute) for the
            // socket receive. The port goes through Convert.ToInt16, so a value above 32767 or a
            // non-number throws and is reported as error_pos_connection.
            var objConnection = new Transaction.Connection
            {
                CommunicationType = "TCP/IP",
                PC_PORT_ReadTimeout = 180000,
                POSPC_TCPCOMMU_SocketRecTimeout = 60000,
                POS_PORTtcp = Convert.ToInt16(_posIpPort),
                POS_IP = _posIp
            };

            var result = new POS_PC_v3.Result();

            var posMellat = new Transaction(objConnection);

            // Stored only so DisposePos and the staleness logic have something to clear. For
            // Mellat, DisposePos just drops this reference.
            this._posMellat = posMellat;

                        // A non-zero amount argument overrides the requested amount. SetPosASync
                        // always passes none, so the requested amount is used, without its fraction
                        // as on the other terminals.
                        result = posMellat.Debits_Goods_And_Service("123", amount != 0 ? amount.ToString(CultureInfo.InvariantCulture) : Math.Floor(_posRequest.Amount).ToString(CultureInfo.InvariantCulture), "", "", "");
            // Checked after the blocking call, because another sale may have replaced the request
            // while this one waited.
            if (posRequest != _posRequest) return;

            var response = new Dictionary<string, string>();

            // Each field is trimmed, lower-cased and stripped of trailing NUL characters, for
            // example "0523\0\0" becomes "0523". Trim runs before the NUL strip, so whitespace
            // sitting before the NULs is kept.
            var date = result.TransactionDate.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0');

            response.Add("TransactionStatus", result.ReasonCode.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
            // ReturnCode 100 is the only success. Any other code is an error, but the Mellat
            // branch of InterpretPosError returns plain "error" for every code, so the specific
            // cause shows only in the log.
            response.Add("HasError", result.ReturnCode != 100 ? "true" : "false");
            response.Add("ErrorCode", result.ReturnCode.ToString());
            response.Add("ErrorMessage", result.ReasonCode.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
            // TotalAmount is logged as received and not used afterwards.
            response.Add("Amount", result.TotalAmount);
            response.Add("Date", date.TrimEnd());
            response.Add("CardNumber", result.PAN.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
            response.Add("MerchantCode", result.AccountNo.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
            response.Add("TerminalCode", result.TerminalNo.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
            response.Add("SequenceNumber", result.SerialTransaction.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
            response.Add("ReferenceNumber", result.TraceNumber.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));

            _logger.LogInformation("set_pos response: {0}", JsonConvert.SerializeObject(response));

            if (response["HasError"] == "true")
            {
                _posRequest.PosStatus = InterpretPosError(response["ErrorCode"]);
                _posRequest.HasError = true;
                _posRequest.Completed = true;
            }
            else
            {
                _posRequest.PosStatus = "success";
                _posRequest.HasError = false;
                _posRequest.Completed = true;
                _posRequest.PosResponse.Pan = response["CardNumber"];
                _posRequest.PosResponse.Rrn = response["ReferenceNumber"];
                _posRequest.PosResponse.TerminalId = response["TerminalCode"];
                _posRequest.PosResponse.Amount = _posRequest.Amount;
                _posRequest.PosResponse.TransactionDate = response["Date"];
                _posRequest.PosResponse.TrackingCode = response["SequenceNumber"];
            }

            // The device is released after both success and error.
            DisposePos();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "set_pos");
            if (posRequest != _posRequest) return;

            _posRequest.PosStatus = "error_pos_connection";
            _posRequest.HasError = true;
            _posRequest.Completed = true;
            DisposePos();
        }
    }

    /// <summary>
    /// Runs a LAN Pasargad sale through the blocking SyncSale call. Convert.ToInt64 rounds the
    /// decimal amount to the nearest whole number with ties to even (1000.6 becomes 1001, 1000.5
    /// becomes 1000), unlike the Math.Floor used for the other terminals.
    /// </summary>
    public async void PasargadLanASync()
    {
        var posRequest = _posRequest;
        try
        {
            DisposePos();

            // Int32.Parse throws on a non-numeric port, and that ends in the catch as
            // error_pos_connection.
            _posPasargad = new PCPOS(Int32.Parse(_posIpPort), _posIp);

            var recivedData = _posPasargad.SyncSale(Convert.ToInt64(_posRequest.Amount));
            // Checked after SyncSale returns, since the wait can outlast a newer SetPosASync call.
            if (posRequest != _posRequest) return;


            // A synchronous sale has no later answer to wait for, so a TransactionType 7 response
            // ends the request as an error and releases the device.
            if (recivedData.TransactionType == 7)
            {
                _posRequest.PosStatus = "error";
                _posRequest.HasError = true;
                _posRequest.Completed = true;
                DisposePos();
                return;
            }

            var response = new Dictionary<string, string>();

            var date = recivedData.Date.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0');

            response.Add("TransactionStatus", recivedData.TransactionStatus.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
            // The terminal's own error flag is lower-cased, so a "True" becomes the "true" the
            // check below compares with.
            response.Add("HasError", recivedData.HasError.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
            response.Add("ErrorCode", recivedData.ErrorCode.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
            response.Add("ErrorMessage", recivedData.ErrorMessage.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));

            // An amount that is not an integer or exceeds the int range is logged as "0". It is
            // only logged; PosResponse.Amount uses the requested amount.
            if (int.TryParse(recivedData.Amount.ToString().Trim().TrimEnd().TrimEnd('\0'), out var amount))
            {
                response.Add("Amount", amount.ToString().TrimEnd().TrimEnd('\0'));
            }
            else
            {
                response.Add("Amount", "0");
            }

            // A ten-character date is split into five two-character groups, for example
            // "0312251430" becomes "03/12/25 14:30". Any other length is kept as received.
            if (date.Length == 10)
            {
                response.Add("Date", $"{date.Substring(0, 2)}/{date.Substring(2, 2)}/{date.Substring(4, 2)} {date.Substring(6, 2)}:{date.Substring(8, 2)}");
            }
            else
            {
                response.Add("Date", date.TrimEnd());
            }

            response.Add("CardNumber", recivedData.CardNumber.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
            response.Add("MerchantCode", recivedData.MerchantCode.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
            response.Add("TerminalCode", recivedData.TerminalCode.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
            response.Add("SequenceNumber", recivedData.SequenceNumber.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
            response.Add("ReferenceNumber", recivedData.ReferenceNumber.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));


            _logger.LogInformation("set_pos response: {0}", JsonConvert.SerializeObject(response));

            if (response["HasError"] == "true")
            {
                _posRequest.PosStatus = InterpretPosError(response["ErrorCode"]);
                _posRequest.HasError = true;
                _posRequest.Completed = true;
            }
            else
            {
                _posRequest.PosStatus = "success";
                _posRequest.HasError = false;
                _posRequest.Completed = true;
                _posRequest.PosResponse.Pan = response["CardNumber"];
                _posRequest.PosResponse.Rrn = response["ReferenceNumber"];
                _posRequest.PosResponse.TerminalId = response["TerminalCode"];
                _posRequest.PosResponse.Amount = _posRequest.Amount;
                _posRequest.PosResponse.TransactionDate = response["Date"];
                _posRequest.PosResponse.TrackingCode = response["SequenceNumber"];
            }

            DisposePos();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "set_pos");
            // A failure for a replaced sale is only logged, so the newer sale's device stays open.
            if (posRequest != _posRequest) return;

            _posRequest.PosStatus = "error_pos_connection";
            _posRequest.HasError = true;
            _posRequest.Completed = true;
            // Releases only when the field holds a Pasargad object, which it may not if the
            // constructor threw on the first sale.
            if (_posPasargad != null)
            {
                DisposePos();
            }
        }
    }

    /// <summary>
    /// Runs a serial Pasargad sale. Sale returns at once and the reply arrives on the DataRecieved
    /// event; a TaskCompletionSource turns that event into an awaitable so the method can unhook
    /// the handler and release the device once the reply has been handled.
    /// </summary>
    public async void PasargadAsync()
    {
        var posRequest = _posRequest;
        try
        {
            DisposePos();

            _posPasargad = new PCPOS(_posComPort.ToUpper());

            // Completed by the event handler after it has written the result, which lets the code
            // after the await continue.
            var tcs = new TaskCompletionSource<bool>();

            // Declared before it is assigned so the lambda can refer to itself when it
            // unsubscribes.
            DataRecievedEventHandler? dataHandler = null;

            dataHandler = (sender, data) =>
            {
                // Events with TransactionType 7 are skipped and the handler stays subscribed,
                // waiting for a later event for this sale.
                if (data.recievedData.TransactionType == 7)
                {
                    return;
                }

                // Unsubscribes before the staleness check, so a replaced sale's handler also stops
                // receiving events.
                _posPasargad.DataRecieved -= dataHandler;
                if (posRequest != _posRequest) return;

                var response = new Dictionary<string, string>();

                var recivedData = data.recievedData;

                var date = recivedData.Date.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0');

                response.Add("TransactionStatus", recivedData.TransactionStatus.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
                response.Add("HasError", recivedData.HasError.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
                response.Add("ErrorCode", recivedData.ErrorCode.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
                response.Add("ErrorMessage", recivedData.ErrorMessage.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));

                // Same int parse as the LAN path: an amount that does not parse is logged as "0".
                if (int.TryParse(recivedData.Amount.ToString().Trim().TrimEnd().TrimEnd('\0'), out var amount))
                {
                    response.Add("Amount", amount.ToString().TrimEnd().TrimEnd('\0'));
                }
                else
                {
                    response.Add("Amount", "0");
                }

                // Same ten-character date layout as in the LAN handler, for example "0312251430"
                // becomes "03/12/25 14:30".
                if (date.Length == 10)
                {
                    response.Add("Date", $"{date.Substring(0, 2)}/{date.Substring(2, 2)}/{date.Substring(4, 2)} {date.Substring(6, 2)}:{date.Substring(8, 2)}");
                }
                else
                {
                    response.Add("Date", date.TrimEnd());
                }

                response.Add("CardNumber", recivedData.CardNumber.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
                response.Add("MerchantCode", recivedData.MerchantCode.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
                response.Add("TerminalCode", recivedData.TerminalCode.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
                response.Add("SequenceNumber", recivedData.SequenceNumber.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));
                response.Add("ReferenceNumber", recivedData.ReferenceNumber.ToString().Trim().ToLower().TrimEnd().TrimEnd('\0'));


                _logger.LogInformation("set_pos response: {0}", JsonConvert.SerializeObject(response));

                if (response["HasError"] == "true")
                {
                    _posRequest.PosStatus = InterpretPosError(response["ErrorCode"]);
                    _posRequest.HasError = true;
                    _posRequest.Completed = true;
                }
                else
                {
                    _posRequest.PosStatus = "success";
                    _posRequest.HasError = false;
                    _posRequest.Completed = true;
                    _posRequest.PosResponse.Pan = response["CardNumber"];
                    _posRequest.PosResponse.Rrn = response["ReferenceNumber"];
                    _posRequest.PosResponse.TerminalId = response["TerminalCode"];
                    _posRequest.PosResponse.Amount = _posRequest.Amount;
                    _posRequest.PosResponse.TransactionDate = response["Date"];
                    _posRequest.PosResponse.TrackingCode = response["SequenceNumber"];
                }

                // Without RunContinuationsAsynchronously, the code after the await can run inline
                // on the thread raising this event, including the DisposePos call.
                tcs.SetResult(true);
            };

            // Subscribed before Sale is called so a fast reply is not missed.
            _posPasargad.DataRecieved += dataHandler;

            // Same Convert.ToInt64 rounding as the LAN sale, ties to even.
            _posPasargad.Sale(Convert.ToInt64(_posRequest.Amount));

            // Wait until the event handler is called.
            await tcs.Task;

            // Clean up the event handler
            try
            {
                // The handler normally removed itself already. Any error here is swallowed so
                // DisposePos below still runs.
                _posPasargad.DataRecieved -= dataHandler;
            }
            catch
            {
                //ignore
            }

            DisposePos();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "set_pos");
            if (posRequest != _posRequest) return;

            _posRequest.PosStatus = "error_pos_connection";
            _posRequest.HasError = true;
            _posRequest.Completed = true;
            // Same guard as the LAN catch: the release is attempted only when a Pasargad object
            // exists.
            if (_posPasargad != null)
            {
                DisposePos();
            }
        }
    }

    /// <summary>
    /// Sends a Parsian sale as length-prefixed JSON over a new TCP connection, then hands the
    /// stream to a background reader thread and returns. Unlike the other handlers it does not call
    /// DisposePos first; it stops the old reader and closes the old client itself.
    /// </summary>
    public void ParsianLan()
    {
        var posRequest = _posRequest;
        try
        {
            // Builds a command 10 request with the floored amount, for example 12500.75 gives
            // {"cmd":10,"amount":12500}.
            var request =
                $"{{\"cmd\":10,\"amount\":{Math.Floor(_posRequest.Amount)}}}";

            // Stops a reader still running for an earlier sale before its connection is closed
            // underneath it.
            if (_parsianTReader != null &&
                _parsianTReader.ThreadState == ThreadState.Running)
                _parsianTReader.Abort();


            if (_parsianClient != null)
            {
                _parsianClient.Close();
            }
            _parsianClient = new TcpClient(_posIp, int.Parse(_posIpPort));
            NetworkStream nwStream = _parsianClient.GetStream();


            // Adds a four-digit ASCII length prefix. The 25-character request above becomes "0025"
            // followed by the JSON, and the reader uses the same prefix to know when a reply is
            // complete.
            request = request.Length.ToString().PadLeft(4, '0') + request;
            byte[] bytesToSend = System.Text.Encoding.ASCII.GetBytes(request);

            // A read that waits more than 60 seconds throws in the reader thread and is reported
            // there as error_pos_connection.
            nwStream.ReadTimeout = 60000;
            nwStream.WriteTimeout = 60000;
            nwStream.Write(bytesToSend, 0, bytesToSend.Length);
            // The reader gets the stream and the captured request, so its result is applied only
            // if this sale is still current.
            _parsianTReader = new Thread(() => ParsianReadLanResponse(nwStream, posRequest));
            // A background thread does not keep the process alive on shutdown.
            _parsianTReader.IsBackground = true;
            _parsianTReader.Start();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "set_pos");
            if (posRequest != _posRequest) return;

            _posRequest.PosStatus = "error_pos_connection";
            _posRequest.HasError = true;
            _posRequest.Completed = true;
            // Releases only if a client was created, which it was not if the TcpClient constructor
            // itself threw.
            if (_parsianClient != null)
            {
                DisposePos();
            }
        }
    }

    /// <summary>
    /// Cancels a Parsian sale by tearing down the link: it stops the reader, closes the client,
    /// opens a fresh connection and calls DisposePos, which closes that connection and clears the
    /// field. PosRequest is not changed here.
    /// </summary>
    public void ParsianCancel()
    {
        try
        {
            // No client means no Parsian connection is open, so there is nothing to cancel.
            if (_parsianClient == null)
            {
                return;
            }

            if (_parsianTReader != null &&
                _parsianTReader.ThreadState == ThreadState.Running)
                _parsianTReader.Abort();

            if (_parsianClient != null)
            {
                _parsianClient.Close();
            }

            // The port is parsed again here. A connection or parse failure lands in the catch, is
            // logged under "cancel_pos" and is not rethrown.
            _parsianClient = new TcpClient(_posIp, int.Parse(_posIpPort));


            DisposePos();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "cancel_pos");
        }
    }

    /// <summary>
    /// Reads the reply in 512-byte chunks and stops when the text length equals the four-digit
    /// prefix plus 4, or when the peer closes the stream. A "0042" prefix stops the loop at 46
    /// characters. It then parses the JSON body and records the result.
    /// </summary>
    private void ParsianReadLanResponse(NetworkStream nwStream, PosRequest posRequest)
    {
        try
        {
            if (nwStream.CanRead)
            {
                var buffer = new byte[512];
                int bytesRead;
                string responsePosData = "";

                while ((bytesRead = nwStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    responsePosData += System.Text.Encoding.ASCII.GetString(buffer, 0, bytesRead);

                    // int.Parse throws when the first four characters are not digits, which ends
                    // in the catch as error_pos_connection.
                    if (responsePosData.Length >= 4 &&
                        responsePosData.Length == int.Parse(responsePosData.Substring(0, 4)) + 4)
                    {
                        break;
                    }
                }
                // A reader for a replaced sale exits without touching the newer request or its
                // connection.
                if (posRequest != _posRequest) return;

                if (_parsianClient != null)
                {
                    // The connection is released before parsing. Once _parsianClient is null, the
                    // DisposePos calls below find nothing to release for Parsian.
                    DisposePos();
                }

                if (nwStream != null)
                {
                    nwStream.Close();
                }

                // The four-character prefix is dropped and the rest is read as a flat JSON object
                // of string values. A missing "resp" key throws KeyNotFoundException and ends in
                // the catch.
                var recivedData = responsePosData.Substring(4);

                var recivedObj = JsonConvert.DeserializeObject<Dictionary<string, string>>(recivedData);


                var Response = new Dictionary<string, string>();

                // The date is this machine's local time at parse time, not a terminal value, in
                // the invariant "MM/dd/yyyy HH:mm:ss" form.
                var currentDateTime = DateTime.Now.ToString(CultureInfo.InvariantCulture);

                Response.Add("TransactionStatus", recivedObj["resp"]);
                // A "resp" of "0" is success. Any other value becomes the error code, the status
                // and the message, and the Parsian table in InterpretPosError maps it.
                Response.Add("HasError", recivedObj["resp"] != "0" ? "true" : "false");
                Response.Add("ErrorCode", recivedObj["resp"]);
                Response.Add("ErrorMessage", recivedObj["resp"]);
                // Optional reply fields fall back: the amount to the requested amount, and the
                // card, terminal, serial and reference fields to "NA".
                Response.Add("Amount", recivedObj.ContainsKey("amount") ? recivedObj["amount"] : _posRequest.Amount.ToString(CultureInfo.InvariantCulture));
                Response.Add("Date", currentDateTime.TrimEnd());
                Response.Add("CardNumber", recivedObj.ContainsKey("pan") ? recivedObj["pan"] : "NA");
                Response.Add("MerchantCode", "NA");
                Response.Add("TerminalCode", recivedObj.ContainsKey("terminal") ? recivedObj["terminal"] : "NA");
                Response.Add("SequenceNumber", recivedObj.ContainsKey("serial") ? recivedObj["serial"] : "NA");
                Response.Add("ReferenceNumber", recivedObj.ContainsKey("rrn") ? recivedObj["rrn"] : "NA");


                _logger.LogInformation("set_pos response: {0}", JsonConvert.SerializeObject(Response));

                if (Response["HasError"] == "true")
                {
                    _posRequest.PosStatus = InterpretPosError(Response["ErrorCode"]);
                    _posRequest.HasError = true;
                    _posRequest.Completed = true;
                }
                else
                {
                    _posRequest.PosStatus = "success";
                    _posRequest.HasError = false;
                    _posRequest.Completed = true;
                    _posRequest.PosResponse.Pan = Response["CardNumber"];
                    _posRequest.PosResponse.Rrn = Response["ReferenceNumber"];
                    _posRequest.PosResponse.TerminalId = Response["TerminalCode"];
                    _posRequest.PosResponse.Amount = _posRequest.Amount;
                    _posRequest.PosResponse.TransactionDate = Response["Date"];
                    _posRequest.PosResponse.TrackingCode = Response["SequenceNumber"];
                }

                DisposePos();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "set_pos");
            if (posRequest != _posRequest) return;

            _posRequest.PosStatus = "error_pos_connection";
            _posRequest.HasError = true;
            _posRequest.Completed = true;
            if (_parsianClient != null)
            {
                DisposePos();
            }

            // The stream is closed on the error path as well, whether or not the client was still
            // held.
            if (nwStream != null)
            {
                nwStream.Close();
            }
        }
    }

    /// <summary>
    ///  Sadad
    /// </summary>
    public async void SadadAsync()
    {
        var posRequest = _posRequest;
        try
        {
            // Releases the previous Sadad object before creating a new one, since both use the
            // shared _posSadad field.
            DisposePos();

            _posSadad = new PcPosBusiness();
            // These Clear calls empty the new object's optional sale data, so only the amount and
            // the connection settings below are set.
            _posSadad.ClearAmount();
            _posSadad.ClearBillInfo();
            _posSadad.ClearCardInfo();
            _posSadad.ClearMultiAccountData();
            _posSadad.ClearMultiSaleId();
            _posSadad.ClearOrderId();
            _posSadad.ClearSaleId();
            // Floored and invariant, for example 12500.75 becomes "12500".
            _posSadad.Amount = Math.Floor(_posRequest.Amount).ToString(CultureInfo.InvariantCulture);
            _posSadad.IP = _posIp;
            // The default is written back to the shared field, so it stays for later sales of any
            // type until SetConfigs runs again.
            if (string.IsNullOrWhiteSpace(_posIpPort))
            {
                _posIpPort = "8888";
            }

            // Convert.ToInt32 throws on a non-numeric port, which ends in the catch as
            // error_pos_connection.
            _posSadad.Port = Convert.ToInt32((_posIpPort));
            _posSadad.ConnectionType = PcPosConnectionType.LAN;

            // The probe runs only on the first Sadad sale. The flag is set after it, so a probe
            // that throws is retried on the next sale.
            if (!_posSadadDeviceTypeIsSetAlready)
            {
                _posSadaDeviceType = _posSadad.CheckDeviceType();
            }

            _posSadadDeviceTypeIsSetAlready = true;

            // Blocks until the terminal finishes. The result goes straight to SadadPcPosSaleResult
            // with a null sender, and any exception from that processing lands in the catch below.
            var saleResult = _posSadad.SyncSaleTransaction();
            if (posRequest != _posRequest) return;
            SadadPcPosSaleResult(null, saleResult);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "set_pos");
            if (posRequest != _posRequest) return;

            _posRequest.PosStatus = "error_pos_connection";
            _posRequest.HasError = true;
            _posRequest.Completed = true;
            DisposePos();
        }
    }

    /// <summary>
    /// Maps a Sadad result onto the current request. It runs on the SadadAsync thread after that
    /// method's staleness check.
    /// </summary>
    private void SadadPcPosSaleResult(object sender, Sadad.PcPos.Core.PosResult pPosResult)
    {
        void FillResult(Sadad.PcPos.Core.PosResult response)
        {
            var result = new Dictionary<string, string>();

            // Date and time are joined with no separator, in the form the library returns them.
            result.Add("Date", response.TransactionDate + response.TransactionTime);

            // When ResponseCode is blank, PcPosStatusCode supplies the status and the error code,
            // and PcPosStatus supplies the message.
            result.Add("TransactionStatus", string.IsNullOrWhiteSpace(response.ResponseCode) ? response.PcPosStatusCode.ToString() : response.ResponseCode);

            // Success requires a ResponseCode that parses to 0, so "0", "00" and "000" all pass. A
            // non-numeric code makes int.Parse throw, and SadadAsync reports that as
            // error_pos_connection.
            if (!string.IsNullOrWhiteSpace(response.ResponseCode) && int.Parse(response.ResponseCode) == 0)
            {
                result.Add("HasError", "false");
                result.Add("ErrorCode", string.Empty);
            }
            else
            {
                result.Add("HasError", "true");
                result.Add("ErrorCode", string.IsNullOrWhiteSpace(response.ResponseCode) ? response.PcPosStatusCode.ToString() : response.ResponseCode);
            }
            result.Add("ErrorMessage", string.IsNullOrWhiteSpace(response.ResponseCode) ? response.PcPosStatus : response.ResponseCodeMessage);
            // Unlike the amount sent to the terminal, the amount recorded here is not floored:
            // 12500.75 is written as "12500.75".
            result.Add("Amount", _posRequest.Amount.ToString(CultureInfo.InvariantCulture));
            result.Add("CardNumber", response.CardNo);
            result.Add("MerchantCode", response.MerchantId);
            result.Add("TerminalCode", response.TerminalId);
            result.Add("SequenceNumber", response.TransactionNo);
            result.Add("ReferenceNumber", response.Rrn);


            _logger.LogInformation("set_pos response: {0}", JsonConvert.SerializeObject(result));

            if (result["HasError"] == "true")
            {
                _posRequest.PosStatus = InterpretPosError(result["ErrorCode"]);
                _posRequest.HasError = true;
                _posRequest.Completed = true;
            }
            else
            {
                _posRequest.PosStatus = "success";
                _posRequest.HasError = false;
                _posRequest.Completed = true;
                _posRequest.PosResponse.Pan = result["CardNumber"];
                _posRequest.PosResponse.Rrn = result["ReferenceNumber"];
                _posRequest.PosResponse.TerminalId = result["TerminalCode"];
                _posRequest.PosResponse.Amount = _posRequest.Amount;
                _posRequest.PosResponse.TransactionDate = result["Date"];
                _posRequest.PosResponse.TrackingCode = result["SequenceNumber"];
            }

            // The Sadad object is released after each result, so every sale builds a new one.
            DisposePos();
        }

        FillResult(pPosResult);
    }

    /// <summary>
    /// Runs an Asan Pardakht sale through the blocking DoSyncPayment call on LAN, then maps the
    /// returned result.
    /// </summary>
    public async void AsanPardakhtLanAsync()
    {
        var posRequest = _posRequest;
        try
        {
            DisposePos();

            _posAsanPardakht = new PosInterface.PCPos();

            // Resets the new object before the LAN setup. DisposePos makes the same call before
            // Stop.
            _posAsanPardakht.InitForNewExecution();

            if (string.IsNullOrWhiteSpace(_posIpPort))
            {
                // Like the Sadad default, this is stored in the shared port field and stays until
                // SetConfigs runs again.
                _posIpPort = "17000";
            }

            _posAsanPardakht.InitLAN(_posIp, Convert.ToInt32(_posIpPort));

            // Allows 60000 ms (one minute) per transaction.
            _posAsanPardakht.TimeOutPerTransaction = 60000;

            // The amount is floored and invariant. The current tick count, passed as text, is the
            // third argument and differs on each call.
            var recivedData = _posAsanPardakht.DoSyncPayment(Math.Floor(_posRequest.Amount).ToString(CultureInfo.InvariantCulture), string.Empty, DateTime.Now.Ticks.ToString(), DateTime.Now);
            if (posRequest != _posRequest) return;

            // A null result leaves the request "inprogress".
            if (recivedData != null)
            {
                var response = new Dictionary<string, string>();

                var date = recivedData.DateTime.ToString();

                response.Add("TransactionStatus", recivedData.MessageId.ToString().Trim().ToLower().TrimEnd());
                // ErrorCode 0 is success. The ap table maps -1 and -2 to error_pos_connection and
                // -3 and 600 to error_canceled.
                response.Add("HasError", recivedData.ErrorCode != 0 ? "true" : "false");
                response.Add("ErrorCode", recivedData.ErrorCode.ToString().Trim().ToLower().TrimEnd());
                response.Add("ErrorMessage", recivedData.ErrorMsg.ToString().Trim().ToLower().TrimEnd());
                response.Add("Amount", _posRequest.Amount.ToString(CultureInfo.InvariantCulture));
                response.Add("Date", date.TrimEnd());
                response.Add("CardNumber", recivedData.CardNumber.ToString().Trim().ToLower().TrimEnd());
                response.Add("MerchantCode", recivedData.MerchantId.ToString().Trim().ToLower().TrimEnd());
                response.Add("TerminalCode", recivedData.TerminalId.ToString().Trim().ToLower().TrimEnd());
                response.Add("SequenceNumber", recivedData.Stan.ToString().Trim().ToLower().TrimEnd());
                response.Add("ReferenceNumber", recivedData.RRN.ToString().Trim().ToLower().TrimEnd());

                _logger.LogInformation("set_pos response: {0}", JsonConvert.SerializeObject(response));

                if (response["HasError"] == "true")
                {
                    _posRequest.PosStatus = InterpretPosError(response["ErrorCode"]);
                    _posRequest.HasError = true;
                    _posRequest.Completed = true;
                }
                else
                {
                    _posRequest.PosStatus = "success";
                    _posRequest.HasError = false;
                    _posRequest.Completed = true;
                    _posRequest.PosResponse.Pan = response["CardNumber"];
                    _posRequest.PosResponse.Rrn = response["ReferenceNumber"];
                    _posRequest.PosResponse.TerminalId = response["TerminalCode"];
                    _posRequest.PosResponse.Amount = _posRequest.Amount;
                    _posRequest.PosResponse.TransactionDate = response["Date"];
                    _posRequest.PosResponse.TrackingCode = response["SequenceNumber"];
                }
            }

            // Runs in both cases, so the device is released even when the request is left
            // "inprogress".
            DisposePos();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "set_pos");
            if (posRequest != _posRequest) return;

            _posRequest.PosStatus = "error_pos_connection";
            _posRequest.HasError = true;
            _posRequest.Completed = true;
            DisposePos();
        }
    }

    /// <summary>
    /// Maps a bank error code to a shared status string using the table for the configured type.
    /// Codes are compared as exact strings, so "055" does not match "55". The same code can mean
    /// different things per bank: "62" is error_invalid_card for Pasargad but error_invalid_amount
    /// for Sadad and Asan Pardakht. Unlisted codes and unknown types give "error".
    /// </summary>
    private string InterpretPosError(string error)
    {
        // A blank type uses the Pasargad table, as in SetPosASync.
        if (string.IsNullOrWhiteSpace(_posType) || _posType == "pasargad")
        {
            if (error == "-1")
            {
                return "error_pos_connection";
            }

            if (error == "14" || error == "33" || error == "41" || error == "43" || error == "56" || error == "62" || error == "67" || error == "36")
            {
                return "error_invalid_card";
            }

            if (error == "95" || error == "55")
            {
                return "error_incorrect_pin";
            }

            if (error == "127" || error == "91")
            {
                return "error_time_out";
            }

            if (error == "120" || error == "161")
            {
                return "error_invalid_amount";
            }

            if (error == "51" || error == "131")
            {
                return "error_insufficient_deposit";
            }

            if (error == "999" || error == "128")
            {
                return "error_canceled";
            }

            return "error";
        }

        // Every Mellat code maps to "error". The numeric ReturnCode appears only in the logged
        // reply.
        if (_posType == "mellat")
        {
            return "error";
        }

        if (_posType == "saman")
        {
            if (error == "3")
            {
                return "error_pos_connection";
            }

            if (error == "38" || error == "55")
            {
                return "error_incorrect_pin";
            }

            if (error == "68" || error == "99" || error == "97" || error == "91" || error == "84" || error == "80")
            {
                return "error_time_out";
            }

            if (error == "79" || error == "13" || error == "2")
            {
                return "error_invalid_amount";
            }

            if (error == "51")
            {
                return "error_insufficient_deposit";
            }

            if (error == "98")
            {
                return "error_canceled";
            }

            return "error";
        }

        if (_posType == "parsian")
        {
            if (error == "-1")
            {
                return "error_pos_connection";
            }

            if (error == "55" || error == "65")
            {
                return "error_incorrect_pin";
            }

            if (error == "51")
            {
                return "error_insufficient_deposit";
            }

            if (error == "58" || error == "61")
            {
                return "error_invalid_amount";
            }

            if (error == "99")
            {
                return "error_canceled";
            }

            if (error == "56" || error == "54")
            {
                return "error_invalid_card";
            }

            if (error == "50")
            {
                return "error_time_out";
            }

            return "error";
        }

        if (_posType == "sadad")
        {
            if (error == "-1")
            {
                return "error_pos_connection";
            }

            if (error == "14" || error == "33" || error == "41" || error == "43" || error == "56" || error == "66")
            {
                return "error_invalid_card";
            }

            if (error == "95" || error == "55")
            {
                return "error_incorrect_pin";
            }

            if (error == "127" || error == "91")
            {
                return "error_time_out";
            }

            if (error == "13" || error == "61" || error == "62")
            {
                return "error_invalid_amount";
            }

            if (error == "51")
            {
                return "error_insufficient_deposit";
            }

            if (error == "3")
            {
                return "error_canceled";
            }

            return "error";
        }

        if (_posType == "ap")
        {
            if (error == "-1" || error == "-2")
            {
                return "error_pos_connection";
            }

            if (error == "14" || error == "33" || error == "41" || error == "43" || error == "56" || error == "66")
            {
                return "error_invalid_card";
            }

            if (error == "95" || error == "55")
            {
                return "error_incorrect_pin";
            }

            if (error == "127" || error == "91")
            {
                return "error_time_out";
            }

            if (error == "13" || error == "61" || error == "62")
            {
                return "error_invalid_amount";
            }

            if (error == "51")
            {
                return "error_insufficient_deposit";
            }

            if (error == "600" || error == "-3")
            {
                return "error_canceled";
            }

            return "error";
        }

        // Fallback for any type not matched above.
        return "error";
    }

    #endregion SetPos

    #region Cancel

    /// <summary>
    /// Cancels according to the configured type. Pasargad is asked to cancel and the device stays
    /// open. Saman and Asan Pardakht are simply released. Parsian uses ParsianCancel. Sadad aborts
    /// the running operation and then releases. Mellat has no branch, so nothing happens. No branch
    /// writes to PosRequest.
    /// </summary>
    public void CancelPos()
    {
        if (string.IsNullOrWhiteSpace(_posType) || _posType == "pasargad")
        {
            if (_posPasargad != null)
            {
                try
                {
                    // Errors are swallowed, so a cancel with no sale in progress does not throw to
                    // the caller.
                    _posPasargad.cancelTrans();
                }
                catch
                {
                    //ignored
                }
            }

            return;
        }

        if (_posType == "saman")
        {
            DisposePos();
            return;
        }

        if (_posType == "parsian")
        {
            ParsianCancel();
            return;
        }

        if (_posType == "sadad")
        {
            if (_posSadad != null)
            {
                try
                {
                    // The running operation is aborted before the object is released.
                    _posSadad.AbortPcPosOperation();
                }
                catch
                {
                    //ignored
                }
            }

            DisposePos();
            return;
        }

        if (_posType == "ap")
        {
            // The release happens only when an Asan Pardakht object exists; DisposePos checks the
            // same.
            if (_posAsanPardakht != null)
            {
                DisposePos();
            }
        }
    }

    #endregion Cancel

    #region Dispose

    /// <summary>
    /// Releases the device of the configured type under the lock, at most one per call. The first
    /// matching branch returns, and other banks' fields are left as they are. Handlers call it both
    /// before and after a sale, so it must tolerate a device that is already released.
    /// </summary>
    public void DisposePos()
    {
        lock (_posDisposeLock)
        {
            // Every call waits 25 ms while holding the lock, even when it finds nothing to
            // release. A sale that calls DisposePos at its start and end pays this at least twice.
            Task.Delay(25).Wait();

            if (_posType == "saman" && _posSaman != null)
            {
                try
                {
                    _posSaman.Dispose();
                }
                catch
                {
                    //ignored
                }

                // Clearing the field makes a second call skip this branch and makes the next
                // SamanAsync create a new factory.
                _posSaman = null;
                return;
            }

            if (_posType == "mellat" && _posMellat != null)
            {
                // Mellat needs no close call; dropping the reference is the whole release.
                _posMellat = null;
                return;
            }

            if (_posType == "pasargad" && _posPasargad != null)
            {
                try
                {
                    // The field is not cleared after Finish, so later calls call Finish again on
                    // the same object. Failures are logged here, unlike in the other branches.
                    _posPasargad?.Finish();
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "dispose_pos");
                    return;
                }
            }

            if (_posType == "parsian" && _parsianClient != null)
            {
                if (_parsianTReader is { ThreadState: ThreadState.Running })
                {
                    _parsianTReader.Abort();
                }

                // Closing the client also closes its stream, so a Read blocked in
                // ParsianReadLanResponse fails and that method's catch handles it.
                _parsianClient.Close();
                _parsianClient = null;
                return;
            }

            if (_posType == "sadad" && _posSadad != null)
            {
                try
                {
                    _posSadad.Dispose();
                }
                catch (Exception)
                {
                    //ignored
                }
                _posSadad = null;
                return;
            }

            if (_posType == "ap" && _posAsanPardakht != null)
            {
                try
                {
                    // The object is reset and stopped before the reference is dropped. The field
                    // is cleared even if either call throws.
                    _posAsanPardakht.InitForNewExecution();
                    _posAsanPardakht.Stop();
                }
                catch
                {
                    //ignored
                }

                _posAsanPardakht = null;
            }
        }
    }

    #endregion Dispose

}

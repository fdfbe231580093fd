/*
 * Provides the HTTP endpoints for a self-checkout kiosk. POS payment requests, status polls and
 * cancellation go to SelfCheckoutService. NFC card UID and ATR reads go through NfcService, client
 * log entries are written to the server logger, and POS configuration is saved via
 * ConfigUpdateService. Every action except SaveConfig returns HTTP 200 wrapped in OkResultDto, so
 * callers must read the wrapped boolean rather than the status code.
 */
using ValviNex.Models;
using ValviNex.Services;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace ValviNex.Controllers
{
    public class PrinterInfo
    {
        public string Name { get; set; }
        public int PageWidth { get; set; }
        public int PageHeight { get; set; }
        public bool IsDefault { get; set; }
    }

    public class SelfCheckoutController(ILogger<SelfCheckoutController> logger, AppStaticsService appStaticsService, IHttpClientFactory httpClientFactory, SelfCheckoutService selfCheckoutService, NfcService nfcService, ConfigUpdateService configUpdateService) : Controller
    {
        private readonly ILogger<SelfCheckoutController> _logger = logger;
        private readonly AppStaticsService _appStaticsService = appStaticsService;
        private readonly SelfCheckoutService _selfCheckoutService = selfCheckoutService;
        private readonly ConfigUpdateService _configUpdateService = configUpdateService;
        private readonly NfcService _nfcService = nfcService;
        private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;

        [HttpPost("/Api/v1/SelfCheckout/Pos/")]
        public async Task<IActionResult> SetPos([FromBody] PosRequestApiDto posRequestApiDto)
        {
            // A false result from the service is still sent as HTTP 200, with false as the wrapped
            // value.
            var result = _selfCheckoutService.SetPos(posRequestApiDto);
            if (result) return Ok(new OkResultDto<bool>(true));
            return Ok(new OkResultDto<bool>(false));
        }

        [HttpGet("/Api/v1/SelfCheckout/Pos/Cancel")]
        public async Task<IActionResult> CancelPos()
        {
            _selfCheckoutService.CancelPos();
            return Ok(new OkResultDto<bool>(true));
        }

        [HttpGet("/Api/v1/SelfCheckout/Pos/Status")]
        public async Task<IActionResult> GetPosStatus()
        {
            // The current PosRequest is returned alongside a fixed true flag, whatever state the
            // request is in.
            return Ok(new OkResultDto<bool, PosRequest>(true, _selfCheckoutService.GetPosStatus()));
        }

        [HttpGet("/Api/v1/SelfCheckout/Printer/Status")]
        public async Task<IActionResult> GetPrinterStatus()
        {
            return Ok(new OkResultDto<bool, OkResultDto<string>>(true, new OkResultDto<string>(_selfCheckoutService.GetReceiptPrinterStatus())));
        }

        [HttpGet("/Api/v1/SelfCheckout/Nfc/Uid")]
        public async Task<IActionResult> GetCardUid([FromQuery] int length = 0)
        {
            // Each NFC action repeats this check, so whichever endpoint is called first sets up
            // the reader.
            if (!_nfcService.Initialized)
            {
                _nfcService.Initialize();
            }
            return Ok(new OkResultDto<bool, OkResultDto<string>>(true, new OkResultDto<string>(_nfcService.GetCardUID(length))));
        }

        [HttpGet("/Api/v1/SelfCheckout/Nfc/Atr")]
        public async Task<IActionResult> GetCardAtr()
        {
            if (!_nfcService.Initialized)
            {
                _nfcService.Initialize();
            }
            return Ok(new OkResultDto<bool, OkResultDto<string>>(true, new OkResultDto<string>(_nfcService.GetCardATR())));
        }

        [HttpGet("/Api/v1/SelfCheckout/Nfc/")]
        public async Task<IActionResult> GetCardUidAtr()
        {
            if (!_nfcService.Initialized)
            {
                _nfcService.Initialize();
            }
            // The ATR is the first value of the pair and the UID the second.
            return Ok(new OkResultDto<bool, OkResultDto<string, string>>(true, new OkResultDto<string, string>(_nfcService.GetCardATR(), _nfcService.GetCardUID(0))));
        }

        [HttpPost("/Api/v1/SelfCheckout/Log")]
        public async Task<IActionResult> Log([FromBody] SelfCheckoutLog log)
        {
            // Only the exact lowercase string "error" is logged at error level; any other Type,
            // including null, is logged as information.
            if (log.Type == "error")
            {
                _logger.LogError(log.Title + ":  " + log.Message);
            }
            else
            {
                _logger.LogInformation(log.Title + ":  " + log.Message);
            }

            return Ok(new OkResultDto<bool>(true));
        }
        
        [HttpPost("/Api/v1/SelfCheckout/Configs/")]
        public async Task<IActionResult> SaveConfig([FromBody] Dictionary<string, string> configs)
        {
            // A missing body or a binding failure returns 400 before anything is saved.
            if (!ModelState.IsValid || configs == null)
            {
                return BadRequest();
            }

            var status = await _configUpdateService.SavePosConfigAsync(configs);
            // A failed save maps to 500; success returns an empty 200 instead of the OkResultDto
            // wrapper used by the other actions.
            if (!status)
            {
                return StatusCode(500);
            }
            return Ok();
        }
    }
}

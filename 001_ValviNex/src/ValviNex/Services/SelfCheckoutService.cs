/*
 * Exposes the self-checkout operations: payment-terminal calls are passed straight to PosService,
 * and receipt-printer status is read through native calls into Msprintsdk.dll. The payment request
 * is logged as JSON before it is forwarded, and every other payment method simply returns or runs
 * what PosService provides. The printer check needs its calls in a fixed order: select the USB
 * port, initialise, then read the status.
 */
using ValviNex.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace ValviNex.Services
{
    public class SelfCheckoutService
    {
        private readonly Microsoft.Extensions.Logging.ILogger<SelfCheckoutService> _logger;
        private readonly PosService _posService;

        /// <summary>
        /// Native printer entry points; each returns an int status code from the SDK, and only the
        /// result of SetInit is tested here.
        /// </summary>
        [DllImport("Msprintsdk.dll", EntryPoint = "PrintSelfcheck", CharSet = CharSet.Ansi)]
        public static extern int PrintSelfcheck();

        [DllImport("Msprintsdk.dll", EntryPoint = "PrintFeedline", CharSet = CharSet.Ansi)]
        public static extern int PrintFeedline(int iLine);

        [DllImport("Msprintsdk.dll", EntryPoint = "GetStatus", CharSet = CharSet.Ansi)]
        public static extern int GetStatus();

        [DllImport("Msprintsdk.dll", EntryPoint = "SetInit", CharSet = CharSet.Ansi)]
        public static extern int SetInit();

        [DllImport("Msprintsdk.dll", EntryPoint = "SetUsbportauto", CharSet = CharSet.Ansi)]
        public static extern int SetUsbportauto();

        [DllImport("Msprintsdk.dll", EntryPoint = "PrintCutpaper", CharSet = CharSet.Ansi)]
        public static extern int PrintCutpaper(int iMode);

        public SelfCheckoutService(AppStaticsService appStaticsService, Microsoft.Extensions.Logging.ILogger<SelfCheckoutService> logger, PosService posService)
        {
            _logger = logger;
            _posService = posService;
        }

        public bool SetPos(PosRequestApiDto posRequestApiDto)
        {
            // The whole request is logged as JSON before forwarding, and the bool result comes
            // unchanged from PosService.SetPosASync.
            _logger.LogInformation("set_pos request: {0}", JsonConvert.SerializeObject(posRequestApiDto));
            return _posService.SetPosASync(posRequestApiDto);
        }

        public void CancelPos()
        {
            _posService.CancelPos();
        }

        public void DisposePos()
        {
            _posService.DisposePos();
        }

        /// <summary>
        /// Returns the current value of PosService.PosRequest, so its content depends on where the
        /// payment flow has got to.
        /// </summary>
        public PosRequest GetPosStatus()
        {
            return _posService.PosRequest;
        }

        /// <summary>
        /// Callers get "-1" both when initialisation fails and when the native call throws, so that
        /// value means the printer could not be queried.
        /// </summary>
        public string GetReceiptPrinterStatus()
        {
            try
            {
                int iStatus = -1;
                // The result of port selection is ignored; only a nonzero SetInit result, traced
                // next, stops the check.
                SetUsbportauto();
                iStatus = SetInit();
                if (iStatus != 0)
                {
                    return "-1";
                }
                // Any status code is returned as text, e.g. 0 becomes "0".
                return GetStatus().ToString();
            }
            catch
            {
                // Catches failures of the native calls themselves, such as a DllNotFoundException
                // when the library cannot be loaded.
                return "-1";
            }
        }

        public void PosConfigUpdated()
        {
            _posService.SetConfigs();
        }
    }
}

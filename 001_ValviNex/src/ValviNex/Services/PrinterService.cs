/*
 * Polls the default Windows printer's state in the background and exposes it as a small JSON
 * string. Reading PrinterDefaultStatus starts a timer on first use, and each tick looks up the
 * default printer name and queries WMI for its record. Until the first tick, the status read is
 * null; afterwards it holds the last result, or an empty string when there is no default printer
 * or the lookup fails.
 */
using System;
using System.Drawing.Printing;
using System.Management;
using System.Timers;

namespace ValviNex.Services {
    public class PrinterService
    {
        private readonly System.Timers.Timer _printerCheckTimer;
        /// <summary>
        /// Written on timer threads and read by callers, hence volatile.
        /// </summary>
        private volatile string _printerDefaultStatus;

        public string PrinterDefaultStatus
        {
            get
            {
                // Polling starts lazily, so the caller that triggers it gets the old value.
                if (_printerCheckTimer.Enabled == false)
                {
                    _printerCheckTimer.Start();
                }
                return _printerDefaultStatus;
            }
            private set => _printerDefaultStatus = value;
        }

        public PrinterService()
        {
            // The interval is in milliseconds, so 10 * 1000 is a 10-second poll.
            _printerCheckTimer = new System.Timers.Timer(10 * 1000);
            _printerCheckTimer.Elapsed += _printerCheckTimer_Elapsed;
        }

        private void _printerCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SetDefaultPrinterStatus();
        }

        private void SetDefaultPrinterStatus()
        {
            try
            {
                string printerName = GetDefaultPrinterName();
                if (string.IsNullOrEmpty(printerName))
                {
                    _printerDefaultStatus = string.Empty;
                    return;
                }

                // Backslashes and quotes are escaped for the WQL string literal, so \\srv\p
                // becomes \\\\srv\\p.
                string query = "SELECT * FROM Win32_Printer WHERE Name = '" + printerName.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    using (ManagementObjectCollection printers = searcher.Get())
                    {
                        // If no row matches, the status keeps its previous value.
                        foreach (ManagementObject printerInfo in printers)
                        {
                            var printerState = Convert.ToUInt32(printerInfo["PrinterState"]);
                            // The JSON is built by hand; the name is written as an escaped JSON
                            // string, as network printer names hold backslashes.
                            _printerDefaultStatus = "{" + $"\"Name\": {Newtonsoft.Json.JsonConvert.ToString(Convert.ToString(printerInfo["Name"]))}, \"PrinterStatus\": \"{printerState.ToString()}\"" + "}";
                        }
                    }
                }
            }
            catch (Exception)
            {
                _printerDefaultStatus = string.Empty;
            }
        }

        /// <summary>
        /// Check the default printer name
        /// </summary>
        /// <returns>Default printer name, If there are no printers, return `null`</returns>
        public string GetDefaultPrinterName()
        {
            // set print settings
            try
            {
                var settings = new PrinterSettings();
                // A new PrinterSettings points at the default printer, so its name is returned
                // only when that default exists.
                return settings.IsDefaultPrinter ? settings.PrinterName : null;
            }
            catch
            {
                return null;
            }
        }
    }
}

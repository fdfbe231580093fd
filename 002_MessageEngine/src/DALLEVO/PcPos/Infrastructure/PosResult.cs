using System;
using System.Collections.Generic;

namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// Outcome of one terminal operation, filled from the terminal's answer (HypercomPackager) or
    /// by the library itself when it refuses or times out. Id tells results apart in the log.
    /// </summary>
    public class PosResult
    {
        /// <summary>
        /// A new Guid for every instance, fixed for its lifetime.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();

        public string ResponseCode { get; set; }
        public string ResponseDescription { get; set; }

        public string TerminalId { get; set; }
        public string SerialId { get; set; }
        public string RRN { get; set; }
        public string TraceNumber { get; set; }
        public string TxnDate { get; set; }
        public string POS_Version { get; set; }
        public string ReqAmount { get; set; }
        public string AffectiveAmount { get; set; }

        public string CardNumberMask { get; set; }
        /// <summary>
        /// ToString leaves this out, as it does the hashes, the charge pin and the serial, so log
        /// lines show only the mask.
        /// </summary>
        public string CardNumberPlain { get; set; }
        public string CardNumberHash_Sha1 { get; set; }
        public string CardNumberHash_Sha2 { get; set; }

        public string PurchaseTypes { get; set; }
        public Dictionary<string, string> PurchaseTypesDictionary { get; set; }

        public string ChargePin { get; set; }
        public string ChargeSerial { get; set; }
        public string ChargeEmergencyNumber { get; set; }

        public string BillId { get; set; }
        public string PayId { get; set; }
        public string BillType { get; set; }
        public string BillAmount { get; set; }

        public List<string> ReportList { get; set; }
        public string ReportXml { get; set; }

        public bool IsBalanceValidOperation { get; set; }
        public bool IsBillValidOperation { get; set; }
        public bool IsGetReportValidOperation { get; set; }
        public bool IsMCIBillValidOperation { get; set; }
        public bool IsPinChargeValidOperation { get; set; }
        public bool IsPurchaseValidOperation { get; set; }
        public bool IsTopupChargeValidOperation { get; set; }
        public bool IsTCIBillValidOperation { get; set; }
        public bool IsPaymentServiceOperation { get; set; }

        /// <summary>
        /// The fields the log lines print.
        /// </summary>
        public override string ToString()
        {
            // Every field here lands in the log. Adding one puts its value in every result line.
            return $"Id: {Id}, ResponseCode: {ResponseCode}, ResponseDescription: {ResponseDescription}, " +
                   $"TerminalId: {TerminalId}, SerialId: {SerialId}, RRN: {RRN}, TraceNumber: {TraceNumber}, " +
                   $"TxnDate: {TxnDate}, CardNumberMask: {CardNumberMask}, ReqAmount: {ReqAmount}, AffectiveAmount: {AffectiveAmount}";
        }
    }
}

// Stand-in for Sadad.PcPos.Core (the Sadad card-terminal SDK): PcPosBusiness with its Clear*
// calls, Amount, IP, Port, ConnectionType, CheckDeviceType, SyncSaleTransaction,
// AbortPcPosOperation and Dispose; PcPosConnectionType, DeviceType and PosResult. Terminal rules:
// StandInTerminal. ResponseCode "00" is an approval; a declined sale gives ResponseCode "51"; an
// address that does not answer gives an empty ResponseCode and PcPosStatusCode -1.
using System;
using System.Globalization;
using BankSdks;

namespace Sadad.PcPos.Core
{
    public enum PcPosConnectionType
    {
        LAN,
    }

    public enum DeviceType
    {
        Unknown,
        PcPos,
    }

    public class PosResult
    {
        public string ResponseCode = string.Empty;
        public string ResponseCodeMessage = string.Empty;
        public int PcPosStatusCode;
        public string PcPosStatus = string.Empty;
        public string TransactionDate = string.Empty;
        public string TransactionTime = string.Empty;
        public string CardNo = string.Empty;
        public string MerchantId = string.Empty;
        public string TerminalId = string.Empty;
        public string TransactionNo = string.Empty;
        public string Rrn = string.Empty;
    }

    public class PcPosBusiness : IDisposable
    {
        public string Amount { get; set; }
        public string IP { get; set; }
        public int Port { get; set; }
        public PcPosConnectionType ConnectionType { get; set; }

        public void ClearAmount() => Amount = null;
        public void ClearBillInfo() { }
        public void ClearCardInfo() { }
        public void ClearMultiAccountData() { }
        public void ClearMultiSaleId() { }
        public void ClearOrderId() { }
        public void ClearSaleId() { }

        public DeviceType CheckDeviceType()
        {
            return StandInTerminal.Answers(IP) ? DeviceType.PcPos : DeviceType.Unknown;
        }

        public PosResult SyncSaleTransaction()
        {
            var now = DateTime.Now;
            var result = new PosResult
            {
                TransactionDate = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                TransactionTime = now.ToString("HHmmss", CultureInfo.InvariantCulture),
            };

            if (!StandInTerminal.Answers(IP))
            {
                result.PcPosStatusCode = -1;
                result.PcPosStatus = $"no answer from {IP}:{Port}";
                return result;
            }

            result.PcPosStatus = "done";
            result.CardNo = StandInTerminal.CardNumberMask;
            result.MerchantId = StandInTerminal.MerchantId;
            result.TerminalId = StandInTerminal.TerminalId;

            if (StandInTerminal.Declines(StandInTerminal.ParseAmount(Amount)))
            {
                result.ResponseCode = StandInTerminal.DeclineCode;
                result.ResponseCodeMessage = StandInTerminal.DeclineMessage;
                return result;
            }

            var (trace, reference) = StandInTerminal.NextNumbers();
            result.ResponseCode = "00";
            result.ResponseCodeMessage = "approved";
            result.TransactionNo = trace;
            result.Rrn = reference;
            return result;
        }

        /// <summary>The stand-in terminal answers each sale at once, so no operation is left to abort.</summary>
        public void AbortPcPosOperation()
        {
        }

        public void Dispose()
        {
        }
    }
}

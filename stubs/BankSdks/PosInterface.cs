// Stand-in for PosInterface (the Asan Pardakht card-terminal SDK): PCPos with InitForNewExecution,
// InitLAN, TimeOutPerTransaction, DoSyncPayment, Stop, and TransactionResult. Terminal rules:
// StandInTerminal. ErrorCode 0 is an approval; a declined sale gives ErrorCode 51; an address
// that does not answer gives ErrorCode -1.
using System;
using System.Globalization;
using BankSdks;

namespace PosInterface
{
    public class TransactionResult
    {
        public DateTime DateTime;
        public string MessageId = string.Empty;
        public int ErrorCode;
        public string ErrorMsg = string.Empty;
        public string CardNumber = string.Empty;
        public string MerchantId = string.Empty;
        public string TerminalId = string.Empty;
        public string Stan = string.Empty;
        public string RRN = string.Empty;
    }

    public class PCPos
    {
        private string _ip;
        private int _port;

        public int TimeOutPerTransaction { get; set; }

        public void InitForNewExecution()
        {
            _ip = null;
            _port = 0;
        }

        public void InitLAN(string ip, int port)
        {
            _ip = ip;
            _port = port;
        }

        public TransactionResult DoSyncPayment(string amount, string payerId, string messageId, DateTime dateTime)
        {
            var result = new TransactionResult { DateTime = dateTime, MessageId = messageId };

            if (!StandInTerminal.Answers(_ip))
            {
                result.ErrorCode = -1;
                result.ErrorMsg = $"no answer from {_ip}:{_port}";
                return result;
            }

            result.CardNumber = StandInTerminal.CardNumberMask;
            result.MerchantId = StandInTerminal.MerchantId;
            result.TerminalId = StandInTerminal.TerminalId;

            if (StandInTerminal.Declines(StandInTerminal.ParseAmount(amount)))
            {
                result.ErrorCode = int.Parse(StandInTerminal.DeclineCode, CultureInfo.InvariantCulture);
                result.ErrorMsg = StandInTerminal.DeclineMessage;
                return result;
            }

            var (trace, reference) = StandInTerminal.NextNumbers();
            result.ErrorMsg = "approved";
            result.Stan = trace;
            result.RRN = reference;
            return result;
        }

        public void Stop()
        {
            InitForNewExecution();
        }
    }
}

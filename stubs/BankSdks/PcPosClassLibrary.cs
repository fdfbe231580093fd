// Stand-in for PcPosClassLibrary (the Pasargad card-terminal SDK): PCPOS over LAN or serial,
// SyncSale, Sale with the DataRecieved event, cancelTrans, Finish. Terminal rules: StandInTerminal.
// An address that does not answer gives ErrorCode "-1"; a declined sale gives ErrorCode "51".
using System;
using System.Globalization;
using System.Threading.Tasks;
using BankSdks;

namespace PcPosClassLibrary
{
    public class RecievedData
    {
        public int TransactionType;
        public string Date = string.Empty;
        public string TransactionStatus = string.Empty;
        public bool HasError;
        public string ErrorCode = string.Empty;
        public string ErrorMessage = string.Empty;
        public string Amount = string.Empty;
        public string CardNumber = string.Empty;
        public string MerchantCode = string.Empty;
        public string TerminalCode = string.Empty;
        public string SequenceNumber = string.Empty;
        public string ReferenceNumber = string.Empty;
    }

    public class DataRecievedEventArgs : EventArgs
    {
        public RecievedData recievedData;
    }

    public delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs data);

    public class PCPOS
    {
        /// <summary>The TransactionType of a sale's answer.</summary>
        public const int SaleTransactionType = 1;

        private readonly string _ip;
        private readonly int _port;
        private readonly string _com;

        public event DataRecievedEventHandler DataRecieved;

        public PCPOS(int port, string ip)
        {
            _port = port;
            _ip = ip;
        }

        public PCPOS(string com)
        {
            _com = com;
        }

        public RecievedData SyncSale(long amount)
        {
            var data = new RecievedData
            {
                TransactionType = SaleTransactionType,
                Date = DateTime.Now.ToString("yyMMddHHmm", CultureInfo.InvariantCulture),
                Amount = amount.ToString(CultureInfo.InvariantCulture),
                TerminalCode = StandInTerminal.TerminalId,
                MerchantCode = StandInTerminal.MerchantId,
            };

            if (_com == null && !StandInTerminal.Answers(_ip))
            {
                data.HasError = true;
                data.ErrorCode = "-1";
                data.ErrorMessage = $"no answer from {_ip}:{_port}";
                data.TransactionStatus = data.ErrorCode;
                return data;
            }

            data.CardNumber = StandInTerminal.CardNumberMask;
            if (StandInTerminal.Declines(amount))
            {
                data.HasError = true;
                data.ErrorCode = StandInTerminal.DeclineCode;
                data.ErrorMessage = StandInTerminal.DeclineMessage;
                data.TransactionStatus = data.ErrorCode;
                return data;
            }

            var (trace, reference) = StandInTerminal.NextNumbers();
            data.ErrorCode = "0";
            data.TransactionStatus = "0";
            data.SequenceNumber = trace;
            data.ReferenceNumber = reference;
            return data;
        }

        /// <summary>Starts a sale; its answer comes through DataRecieved.</summary>
        public void Sale(long amount)
        {
            Task.Run(() => DataRecieved?.Invoke(this, new DataRecievedEventArgs { recievedData = SyncSale(amount) }));
        }

        /// <summary>The stand-in terminal answers each sale at once, so no sale is left to cancel.</summary>
        public void cancelTrans()
        {
        }

        public void Finish()
        {
            DataRecieved = null;
        }
    }
}

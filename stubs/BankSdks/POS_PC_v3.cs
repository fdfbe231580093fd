// Stand-in for POS_PC_v3 (the Mellat card-terminal SDK): Transaction with its Connection,
// Debits_Goods_And_Service and Result. Terminal rules: StandInTerminal. ReturnCode 100 is an
// approval; a declined sale gives ReturnCode 51; an address that does not answer throws a
// SocketException, as a TCP connect would.
using System;
using System.Globalization;
using System.Net.Sockets;
using BankSdks;

namespace POS_PC_v3
{
    public class Result
    {
        public int ReturnCode;
        public string ReasonCode = string.Empty;
        public string TransactionDate = string.Empty;
        public string TotalAmount = string.Empty;
        public string PAN = string.Empty;
        public string AccountNo = string.Empty;
        public string TerminalNo = string.Empty;
        public string SerialTransaction = string.Empty;
        public string TraceNumber = string.Empty;
    }

    public class Transaction
    {
        public class Connection
        {
            public string CommunicationType { get; set; }
            public int PC_PORT_ReadTimeout { get; set; }
            public int POSPC_TCPCOMMU_SocketRecTimeout { get; set; }
            public short POS_PORTtcp { get; set; }
            public string POS_IP { get; set; }
        }

        public const int Approved = 100;

        private readonly Connection _connection;

        public Transaction(Connection connection)
        {
            _connection = connection;
        }

        public Result Debits_Goods_And_Service(string payerId, string amount, string additionalData1, string additionalData2, string additionalData3)
        {
            if (!StandInTerminal.Answers(_connection.POS_IP))
            {
                throw new SocketException((int)SocketError.HostUnreachable);
            }

            var asked = StandInTerminal.ParseAmount(amount);
            var result = new Result
            {
                TransactionDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture),
                TotalAmount = Math.Floor(asked).ToString(CultureInfo.InvariantCulture),
                PAN = StandInTerminal.CardNumberMask,
                AccountNo = StandInTerminal.MerchantId,
                TerminalNo = StandInTerminal.TerminalId,
            };

            if (StandInTerminal.Declines(asked))
            {
                result.ReturnCode = int.Parse(StandInTerminal.DeclineCode, CultureInfo.InvariantCulture);
                result.ReasonCode = StandInTerminal.DeclineMessage;
                return result;
            }

            var (trace, reference) = StandInTerminal.NextNumbers();
            result.ReturnCode = Approved;
            result.ReasonCode = "approved";
            result.SerialTransaction = trace;
            result.TraceNumber = reference;
            return result;
        }
    }
}

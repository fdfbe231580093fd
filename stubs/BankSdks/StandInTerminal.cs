// Stand-in for the card terminal behind the bank SDKs: the rules all four stand-ins share.
// One terminal answers, on the loopback address only (or on a serial cable); any other address
// does not answer. A sale whose whole amount ends in 51 is declined for insufficient funds
// (code 51); any other sale is approved for the asked amount with a new trace and reference
// number. No stand-in opens a connection: the address is only recorded and checked.
using System;
using System.Globalization;
using System.Net;
using System.Threading;

namespace BankSdks
{
    internal static class StandInTerminal
    {
        public const string TerminalId = "10000001";
        public const string MerchantId = "100000000000001";
        public const string CardNumberMask = "603799******0001";
        public const string DeclineCode = "51";
        public const string DeclineMessage = "insufficient funds";

        private static int _trace;

        public static bool Answers(string ip)
        {
            return ip == "localhost" || (IPAddress.TryParse(ip, out var address) && IPAddress.IsLoopback(address));
        }

        public static bool Declines(decimal amount)
        {
            return Math.Floor(amount) % 100 == 51;
        }

        public static decimal ParseAmount(string amount)
        {
            return decimal.Parse(amount, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        /// <summary>Next trace number and the reference number made from it.</summary>
        public static (string Trace, string Reference) NextNumbers()
        {
            var trace = Interlocked.Increment(ref _trace) % 1000000;
            var traceText = trace.ToString("D6", CultureInfo.InvariantCulture);
            return (traceText, DateTime.Now.ToString("yyMMdd", CultureInfo.InvariantCulture) + traceText);
        }
    }
}

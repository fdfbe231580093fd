// What the card terminal stand-in (TerminalServer.cs) answers to each job, built from the request
// and from the transactions it has approved, in the order the library's state handling reads them:
// - a job the library starts at the card read (balance, bills, charges, the first step of a
//   purchase or payment service) gets a card-read notice (the job's code ending in 0003, with the
//   card's hash and mask) before its result;
// - a result that the library acknowledges is followed by the end-of-transaction message (ET);
// - a transaction the terminal does not know is answered NT, which the library takes at once.
// Sales, bills and charges whose amount's whole part ends in 51 (every one with --decline) are
// declined with code 51; the others are approved and kept for inquiries, receipts and reports.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DALLEVO.PcPos.Infrastructure;
using MessageEngine;

namespace PosTerminal
{
    public sealed partial class TerminalServer
    {
        /// <summary>What the customer's card holds before this stand-in's first sale.</summary>
        private const long OpeningBalance = 1_000_000_000;

        private const string Approved = "00";

        /// <summary>Field 46 of a phone-bill job that asks for the bill's amount.</summary>
        private const string InquiryStep = "100";

        /// <summary>Field 46 of a bill or phone-bill job that asks for the bill paid last.</summary>
        private const string RequestStep = "300";

        private static readonly string CardHash =
            Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(CardNumberMask)));

        private readonly List<Sale> _sales = new List<Sale>();
        private int _serial;

        /// <summary>An approved or declined transaction. Detail: what it was for (see Answers).</summary>
        private sealed record Sale(string Code, long Amount, int Serial, DateTime Time, string Detail)
        {
            public string Rrn => Time.ToString("yyMMdd") + Serial.ToString("000000");
        }

        private List<PcPosMsg> Answers(PcPosMsg request)
        {
            string code = request.getString(3);
            string step = request.getString(46);
            string number = request.getString(60), kind = request.getString(61);
            Sale sale;
            switch (code)
            {
                case Common.ALDEFENPurchase when step == Common.ALDEFENStep1:
                case Common.ALDEFENPaymentService when step == Common.ALDEFENStep1:
                    return new List<PcPosMsg> { Notice(code) };
                case Common.ALDEFENPurchase:
                case Common.SSPQR:
                case Common.ALDEFENPaymentService:
                    long.TryParse(request.getString(4), out long amount);
                    return Closed(code, Pay(code, amount, request.getString(62) ?? string.Empty));
                case Common.ALDEFENBalance:
                    PcPosMsg balance = Answer(code, Approved);
                    lock (_sales)
                        balance.set(new ISOField(54, (OpeningBalance - _sales.Sum(s => s.Amount)).ToString(CultureInfo.InvariantCulture)));
                    balance.set(new ISOField(62, CardNumberMask));
                    return Closed(code, Notice(code), balance);
                case Common.ALDEFENBill when step == RequestStep:
                case Common.SSPMCIBill when step == RequestStep:
                case Common.SSPTCIBill when step == RequestStep:
                    sale = Last(s => s.Code == code);
                    return sale == null ? NoTransaction(code) : Closed(code, Notice(code), Receipt(code, sale, Approved));
                case Common.ALDEFENBill:
                    return Closed(code, Notice(code), Pay(code, long.Parse(Common.GetBillAmount(kind)), number + "=" + kind));
                case Common.SSPMCIBill:
                case Common.SSPTCIBill:
                    // A phone bill: a thousand rials for each of the number's last three digits and
                    // one more, twice that at the end of the term.
                    long bill = (long.Parse(number) % 1000 + 1) * 1000 * int.Parse(kind);
                    PcPosMsg quote = Answer(code, Approved);
                    quote.set(new ISOField(54, bill.ToString(CultureInfo.InvariantCulture)));
                    return Closed(code, Notice(code), step == InquiryStep ? quote : Pay(code, bill, number + "=" + kind));
                case Common.ALDEFENPinCharge:
                case Common.ALDEFENTopup:
                    return Closed(code, Notice(code), Pay(code, ChargeAmount(request), number ?? string.Empty));
                case Common.ALDEFENTransactionIquery:
                    sale = Last(s => s.Rrn == request.getString(48));
                    return sale == null ? NoTransaction(code) : Closed(code, Receipt(code, sale, Approved));
                case Common.SSPQRInquery:
                    sale = Last(s => s.Detail == request.getString(62));
                    return sale == null ? NoTransaction(code) : new List<PcPosMsg> { Receipt(Common.SSPQRInqueryRes, sale, Approved) };
                case Common.ALDEFENPrintLastReciept:
                    sale = Last(s => true);
                    return sale == null ? NoTransaction(code) : Closed(code, Receipt(code, sale, Approved));
                case Common.ALDEFENReport:
                    return Report(request);
                case Common.ALDEFENAuthOp:
                    // Balance, bill, report, MCI bill, pin charge, purchase, top-up, TCI bill and
                    // payment service, in the order the library reads them: this terminal plays all.
                    PcPosMsg operations = Answer(Common.ALDEFENAuthOpResult, Approved);
                    operations.set(new ISOField(48, string.Join("*", Enumerable.Repeat("1", 9))));
                    operations.set(new ISOField(57, typeof(TerminalServer).Assembly.GetName().Version.ToString()));
                    return new List<PcPosMsg> { operations };
                default:
                    return Closed(code, Answer(code, Approved));
            }
        }

        private static List<PcPosMsg> Closed(string code, params PcPosMsg[] answers)
        {
            return answers.Append(Answer(code, Common.SSPEOTRes)).ToList();
        }

        private static List<PcPosMsg> NoTransaction(string code)
        {
            return new List<PcPosMsg> { Answer(code, Common.ALDEFENNoTransactionRes) };
        }

        /// <summary>The card-read notice: the job's code ending as the purchase's notice does.</summary>
        private static PcPosMsg Notice(string code)
        {
            PcPosMsg msg = Answer(code.Substring(0, 2) + Common.ALDEFENPurchaseSwiped.Substring(2), Approved);
            msg.set(new ISOField(60, CardHash));
            msg.set(new ISOField(62, CardNumberMask));
            return msg;
        }

        /// <summary>
        /// A charge is for the amount of the receipt line "Amount" in the additional data (field
        /// 48), or for the least amount when the customer is not told one.
        /// </summary>
        private static long ChargeAmount(PcPosMsg request)
        {
            string line = request.getString(48)?.Split('@').FirstOrDefault(l => l.StartsWith("Amount="));
            return line != null && long.TryParse(line.Substring("Amount=".Length), out long amount) ? amount : Common.MinimumAmount;
        }

        private PcPosMsg Pay(string code, long amount, string detail)
        {
            var sale = new Sale(code, amount, Interlocked.Increment(ref _serial), DateTime.Now, detail);
            if (_declineAll || amount % 100 == 51)
                return Receipt(code, sale, DeclineCode);
            lock (_sales)
                _sales.Add(sale);
            return Receipt(code, sale, Approved);
        }

        private Sale Last(Func<Sale, bool> match)
        {
            lock (_sales)
                return _sales.LastOrDefault(match);
        }

        private static PcPosMsg Receipt(string code, Sale sale, string responseCode)
        {
            PcPosMsg msg = Answer(code, responseCode);
            msg.set(new ISOField(11, sale.Serial.ToString("000000")));
            msg.set(new ISOField(37, sale.Rrn));
            msg.set(new ISOField(38, sale.Serial.ToString("000000")));
            msg.set(new ISOField(46, PersianTime(sale.Time)));
            msg.set(new ISOField(54, sale.Amount.ToString(CultureInfo.InvariantCulture)));
            if (responseCode == Approved)
            {
                msg.set(new ISOField(6, sale.Amount.ToString(CultureInfo.InvariantCulture)));
                msg.set(new ISOField(62, CardNumberMask));
            }
            if (sale.Code == Common.ALDEFENPinCharge)
            {
                msg.set(new ISOField(58, sale.Amount.ToString("0000000000") + sale.Serial.ToString("000000")));
                msg.set(new ISOField(59, sale.Serial.ToString("000000")));
            }
            if (sale.Code == Common.ALDEFENTopup)
                msg.set(new ISOField(60, sale.Detail));
            return msg;
        }

        private static string PersianTime(DateTime time)
        {
            var pc = new PersianCalendar();
            return string.Format(CultureInfo.InvariantCulture, "{0:0000}/{1:00}/{2:00} {3:HH:mm:ss}",
                pc.GetYear(time), pc.GetMonth(time), pc.GetDayOfMonth(time), time);
        }

        /// <summary>
        /// The approved transactions the report asks for, one line a part (or one line of sums),
        /// the last part marked in field 60.
        /// </summary>
        private List<PcPosMsg> Report(PcPosMsg request)
        {
            Sale[] sales;
            lock (_sales)
                sales = _sales.Where(s => InReport(request, s)).ToArray();
            string[] lines = request.getString(57) == ((int)ReportAction.Sum - 1).ToString()
                ? new[] { string.Join("*", Common.ALDEFENReportSum, Sum(sales, Common.ALDEFENReportBill),
                    Sum(sales, Common.ALDEFENReportPinCharge), Sum(sales, Common.ALDEFENReportTopup),
                    Sum(sales, Common.ALDEFENReportPurchase), "0*0", Sum(sales, Common.ALDEFENReportPaymentService)) }
                : sales.Select(ReportLine).ToArray();
            List<PcPosMsg> parts = lines.DefaultIfEmpty(null).Select(line =>
            {
                PcPosMsg part = Answer(Common.ALDEFENReportResult, Approved);
                part.set(new ISOField(48, line));
                return part;
            }).ToList();
            parts[parts.Count - 1].set(new ISOField(60, Common.ALDEFENReportLastPart));
            return parts;
        }

        /// <summary>Field 58 of the request: 100 by dates, 200 from a serial on, 300 by a day's hours.</summary>
        private static bool InReport(PcPosMsg request, Sale sale)
        {
            string from = request.getString(59), to = request.getString(60), time = PersianTime(sale.Time);
            switch (request.getString(58))
            {
                case "200":
                    return int.TryParse(from, out int serial) && sale.Serial >= serial;
                case "300":
                    return time.Substring(0, 10) == request.getString(62) && Between(time.Substring(11, 5), from, to);
                default:
                    return Between(time.Substring(0, 10), from, to);
            }
        }

        private static bool Between(string value, string from, string to)
        {
            return string.CompareOrdinal(value, from) >= 0 && string.CompareOrdinal(value, to) <= 0;
        }

        private static string ReportType(string code)
        {
            switch (code)
            {
                case Common.ALDEFENBill:
                case Common.SSPMCIBill:
                case Common.SSPTCIBill:
                    return Common.ALDEFENReportBill;
                case Common.ALDEFENPinCharge:
                    return Common.ALDEFENReportPinCharge;
                case Common.ALDEFENTopup:
                    return Common.ALDEFENReportTopup;
                case Common.ALDEFENPaymentService:
                    return Common.ALDEFENReportPaymentService;
                default:
                    return Common.ALDEFENReportPurchase;
            }
        }

        private static string Sum(Sale[] sales, string type)
        {
            Sale[] of = sales.Where(s => ReportType(s.Code) == type).ToArray();
            return of.Length + "*" + of.Sum(s => s.Amount);
        }

        /// <summary>
        /// Type, time, shift, trace, amount, RRN, bank, masked card ('#' for the hidden digits, as
        /// '*' separates the items), card hash (with what a bill was for, or the items of a payment
        /// service and its amounts after), terminal.
        /// </summary>
        private static string ReportLine(Sale sale)
        {
            string type = ReportType(sale.Code);
            var items = new List<string>
            {
                type, PersianTime(sale.Time), "1", sale.Serial.ToString("000000"),
                sale.Amount.ToString(CultureInfo.InvariantCulture), sale.Rrn, CardNumberMask.Substring(0, 6),
                CardNumberMask.Replace('*', '#'), CardHash,
            };
            if (type == Common.ALDEFENReportBill || type == Common.ALDEFENReportPaymentService)
                items[8] += "=" + sale.Detail;
            if (type == Common.ALDEFENReportPaymentService)
                items.Add(string.Empty);
            items.Add(TerminalId);
            return string.Join("*", items);
        }
    }
}

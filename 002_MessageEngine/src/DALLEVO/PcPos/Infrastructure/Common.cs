using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace DALLEVO.PcPos.Infrastructure
{
    /// <summary>
    /// The wire constants of the terminal protocol and the helpers that build or read its fields.
    /// Every message uses one MTI. Field 3 carries a six-digit processing code; only the card-read
    /// notices end in 0003 (they carry the card hash in field 60). Field 39 carries the result:
    /// "00", a bank's numeric code, 98/99 for the terminal's own cancel and timeout, or a two-letter
    /// control code that no bank code can match.
    /// </summary>
    public static class Common
    {
        public const int AldeFenPort = 8585;
        public const string ALDEFENMti = "0200";
        public const string ALDEFENCurrency = "364";
        public const long MinimumAmount = 1000;
        /// <summary>First step of a multi-step exchange (field 46): a payment service, or a purchase begun with its card read.</summary>
        public const string ALDEFENStep1 = "100";
        /// <summary>DES key of the field-64 MAC.</summary>
        public static readonly byte[] SSPkey = { 0x13, 0x34, 0x57, 0x79, 0x9B, 0xBC, 0xDF, 0xF1 };

        // Processing codes (field 3), PC to terminal.
        public const string ALDEFENPurchase = "000000";
        public const string ALDEFENPaymentService = "500000";
        public const string ALDEFENBalance = "310000";
        public const string ALDEFENTransactionIquery = "330000";
        public const string ALDEFENBill = "400000";
        public const string SSPMCIBill = "410000";
        public const string SSPTCIBill = "420000";
        public const string ALDEFENPinCharge = "450000";
        public const string ALDEFENTopup = "460000";
        public const string SSPQR = "600000";
        public const string SSPQRInquery = "610000";
        public const string ALDEFENPrintLastReciept = "900000";
        public const string ALDEFENReport = "910000";
        public const string ALDEFENAuthOp = "920000";
        public const string ALDEFENConnection = "930000";
        public const string ALDEFENGetTerminalID = "940000";
        public const string ALDEFENAck = "990000";
        public const string ALDEFENNack = "990010";
        public const string ALDEFENCancle = "990020";
        public const string ALDEFENTimeout = "990040";
        public const string ALDEFENInvalid = "990050";

        // Processing codes (field 3), terminal to PC.
        public const string ALDEFENPurchaseSwiped = "000003";
        public const string ALDEFENPaymentServiceResult = "500003";
        public const string SSPQRresult = "600001";
        public const string SSPQRInqueryRes = "610001";
        public const string ALDEFENReportResult = "910001";
        public const string ALDEFENAuthOpResult = "920001";

        // Report results (ALDEFENReportResult): field 60 marks the last part, and each part's
        // field 48 is one line of '*'-separated items, the first its type.
        public const string ALDEFENReportLastPart = "100";
        public const string ALDEFENReportPurchase = "0";
        public const string ALDEFENReportBill = "1";
        public const string ALDEFENReportPinCharge = "2";
        public const string ALDEFENReportTopup = "3";
        public const string ALDEFENReportSum = "4";
        public const string ALDEFENReportPaymentService = "6";

        // Response codes (field 39), terminal to PC.
        public const string ALDEFENAckRes = "AK";
        public const string ALDEFENNackRes = "NK";
        public const string SSPEOTRes = "ET";
        public const string ALDEFENInvalidRes = "IV";
        public const string ALDEFENNoTransactionRes = "NT";
        public const string ALDEFENInvalidAccountType = "IA";
        public const string ALDEFENAccessRes = "AD";
        public const string ALDEFENPrintError = "PE";
        public const string ALDEFENCancleRes = "98";
        public const string ALDEFENTimeOutRes = "99";

        private static readonly Dictionary<string, (string Farsi, string English)> ResponseMessages =
            new Dictionary<string, (string, string)>
            {
                { "00", ("تراکنش موفق", "Transaction approved") },
                { "02", ("مبلغ کمتر از حداقل مجاز است", "Amount is below the minimum") },
                { "03", ("ارتباط با کارتخوان برقرار نشد", "Could not connect to the terminal") },
                { "04", ("اطلاعات ورودی نامعتبر است", "Invalid input") },
                { "08", ("تراکنشی یافت نشد", "No transaction found") },
                { "12", ("فهرست شناسه خرید نامعتبر است", "Invalid purchase id list") },
                { "20", ("پیام نامعتبر از کارتخوان", "Invalid message from the terminal") },
                { "68", ("زمان انتظار برای کارتخوان به پایان رسید", "Timed out waiting for the terminal") },
                { "71", ("شماره پایانه نامعتبر است", "Invalid terminal number") },
                { "72", ("کارتخوان پیام را تایید نکرد", "The terminal did not acknowledge") },
                { "73", ("تنظیمات شبا نامعتبر است", "Invalid sheba settings") },
                { "100", ("درخواست نامعتبر یا خطای داخلی", "Invalid request or internal error") },
                { "101", ("تعداد اقلام شبا بیش از حد مجاز است", "Too many sheba items") },
                { "102", ("مبلغ شبا نامعتبر است", "Invalid sheba amount") },
                { "103", ("تعداد مبالغ بیش از حد مجاز است", "Too many amounts") },
                { "104", ("جمع مبالغ با مبلغ کل برابر نیست", "Amounts do not add up to the total") },
                { "-1", ("پرچم رزرو نامعتبر است", "Invalid reserve flag") },
                { ALDEFENCancleRes, ("تراکنش لغو شد", "Transaction cancelled") },
                { ALDEFENTimeOutRes, ("زمان تراکنش در کارتخوان به پایان رسید", "Transaction timed out at the terminal") },
                { ALDEFENInvalidRes, ("کارتخوان داده نامعتبر دریافت کرد", "The terminal received invalid data") },
                { ALDEFENNoTransactionRes, ("تراکنشی یافت نشد", "No transaction found") },
                { ALDEFENInvalidAccountType, ("نوع حساب نامعتبر است", "Invalid account type") },
                { ALDEFENAccessRes, ("این عملیات روی کارتخوان مجاز نیست", "Operation not allowed on the terminal") },
                { ALDEFENPrintError, ("خطای چاپ", "Print error") },
            };

        public static string GetResponseMessage(ResponseLanguage language, string responseCode)
        {
            if (responseCode != null && ResponseMessages.TryGetValue(responseCode, out var text))
                return language == ResponseLanguage.Farsi ? text.Farsi : text.English;
            return language == ResponseLanguage.Farsi
                ? "تراکنش ناموفق، کد " + responseCode
                : "Transaction declined, code " + responseCode;
        }

        /// <summary>
        /// Checks a bill id and payment id by their mod-11 check digits (the last digit of the bill
        /// id; the last two of the payment id, the second over bill id and payment id together).
        /// Returns the payment id when both hold, otherwise null.
        /// </summary>
        public static string ValidatePaymentId(string billId, string paymentId)
        {
            billId = billId?.Trim();
            paymentId = paymentId?.Trim();
            if (string.IsNullOrEmpty(billId) || string.IsNullOrEmpty(paymentId) ||
                billId.Length < 6 || billId.Length > 13 || paymentId.Length < 6 || paymentId.Length > 13 ||
                !billId.All(char.IsAsciiDigit) || !paymentId.All(char.IsAsciiDigit))
                return null;
            if (CheckDigit(billId.Substring(0, billId.Length - 1)) != billId[billId.Length - 1] ||
                CheckDigit(paymentId.Substring(0, paymentId.Length - 2)) != paymentId[paymentId.Length - 2] ||
                CheckDigit(billId + paymentId.Substring(0, paymentId.Length - 1)) != paymentId[paymentId.Length - 1])
                return null;
            return paymentId;
        }

        private static char CheckDigit(string digits)
        {
            int sum = 0, weight = 2;
            for (int i = digits.Length - 1; i >= 0; i--)
            {
                sum += (digits[i] - '0') * weight;
                weight = weight == 7 ? 2 : weight + 1;
            }
            int rest = sum % 11;
            return (char)('0' + (rest < 2 ? 0 : 11 - rest));
        }

        private static readonly string[] BillTypes =
            { "", "Water", "Electricity", "Gas", "Phone", "Mobile", "Municipality", "Tax", "Traffic", "Other" };

        /// <summary>
        /// The service the bill is for: the digit before the bill id's check digit.
        /// </summary>
        public static string GetBillType(string billId)
        {
            billId = billId.Trim();
            int digit = billId[billId.Length - 2] - '0';
            return digit > 0 && digit < BillTypes.Length ? BillTypes[digit] : digit.ToString();
        }

        /// <summary>
        /// The amount in rials: the payment id's leading digits (before year, period and the two
        /// check digits) are thousands of rials.
        /// </summary>
        public static string GetBillAmount(string paymentId)
        {
            paymentId = paymentId.Trim();
            return (long.Parse(paymentId.Substring(0, paymentId.Length - 5)) * 1000).ToString();
        }

        /// <summary>
        /// Field 57 of a card-read notice: "code:name" pairs separated by ';'.
        /// </summary>
        public static Dictionary<string, string> ConvertPurchaseTypes(string purchaseTypes)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(purchaseTypes))
                return result;
            foreach (var item in purchaseTypes.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = item.Split(':', 2);
                result[parts[0]] = parts.Length > 1 ? parts[1] : string.Empty;
            }
            return result;
        }

        /// <summary>
        /// Reads the receipt lines from additional data given as XML: each child element of the
        /// root is one line, its name the title and its text the value. False when it is not XML.
        /// </summary>
        public static bool ConvertXmlToPrintResult(string xml, out List<PrintItemResult> printItems)
        {
            printItems = null;
            try
            {
                printItems = XElement.Parse(xml).Elements()
                    .Select(e => new PrintItemResult { Title = e.Name.LocalName, Value = e.Value })
                    .ToList();
                return true;
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// Field 48 text for the receipt: "title=value" lines joined by '@' (the two characters the
        /// protocol reserves, so they are dropped from titles and values). Null when there are none.
        /// </summary>
        public static string CreatePrintMessage(List<PrintItemResult> printItems)
        {
            if (printItems == null || printItems.Count == 0)
                return null;
            return string.Join("@", printItems.Select(i => Clean(i.Title) + "=" + Clean(i.Value)));
        }

        private static string Clean(string s)
        {
            return (s ?? string.Empty).Replace("@", string.Empty).Replace("=", string.Empty);
        }

        /// <summary>
        /// DES (ECB, no padding) decryption of settings and card data the terminal encrypts.
        /// </summary>
        public static byte[] Decryption(byte[] ciphered, byte[] key)
        {
            using (DES des = DES.Create())
            {
                des.Key = key;
                return des.DecryptEcb(ciphered, PaddingMode.None);
            }
        }
    }
}

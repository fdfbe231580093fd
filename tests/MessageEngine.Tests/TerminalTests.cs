using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DALLEVO.PcPos.BaseClasses;
using DALLEVO.PcPos.Infrastructure;
using PosTerminal;
using Xunit;

namespace MessageEngine.Tests
{
    /// <summary>
    /// One terminal stand-in for the class, on a loopback address of the tests' own so that a
    /// stand-in another suite runs on 127.0.0.1 does not clash.
    /// </summary>
    public sealed class TerminalFixture : IDisposable
    {
        public const string Ip = "127.0.0.2";
        public TerminalServer Terminal { get; } = new TerminalServer(IPAddress.Parse(Ip), false);

        public TerminalFixture()
        {
            Terminal.Start();
        }

        public void Dispose()
        {
            Terminal.Dispose();
        }
    }

    /// <summary>
    /// Jobs through PcPosFactory over LAN against the terminal stand-in; sales made as the agent's
    /// PosService makes them.
    /// </summary>
    public class TerminalTests : IClassFixture<TerminalFixture>
    {
        /// <summary>A loopback address of the tests' own for a connection that is not the stand-in's.</summary>
        private const string PeerIp = "127.0.0.3";

        private readonly TerminalServer _terminal;

        public TerminalTests(TerminalFixture fixture)
        {
            _terminal = fixture.Terminal;
            _terminal.Received.Clear();
        }

        private static PcPosFactory Connect(AsyncType asyncType, ALDEFENPosResultReceivedDelegate onResult = null, string ip = TerminalFixture.Ip)
        {
            var pos = new PcPosFactory();
            pos.SetLan(ip);
            if (onResult != null)
                pos.PosResultReceived += onResult;
            pos.Initialization(ResponseLanguage.Farsi, 80, asyncType);
            return pos;
        }

        private static PosResult Sale(PcPosFactory pos, string amount)
        {
            return pos.PcStarterPurchase(amount, string.Empty, string.Empty, "1700000000", string.Empty, string.Empty, string.Empty, -1, string.Empty, -1);
        }

        /// <summary>One job on a connection of its own, its result returned (Sync) or reported (Async).</summary>
        private static async Task<PosResult> Job(AsyncType asyncType, Func<PcPosFactory, PosResult> job)
        {
            var done = new TaskCompletionSource<PosResult>();
            PcPosFactory pos = Connect(asyncType, r => done.TrySetResult(r));
            PosResult returned = job(pos);
            if (asyncType == AsyncType.Sync)
                done.TrySetResult(returned);
            Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(20))));
            pos.Dispose();
            return await done.Task;
        }

        /// <summary>
        /// The codes the terminal received from this test's sale on, once there are as many as
        /// expected (the connection of the test before may still be closing when this one starts).
        /// </summary>
        private string[] ReceivedFromTheSale(int messages)
        {
            string[] received = null;
            for (int i = 0; i < 50 && (received = _terminal.Received.SkipWhile(c => c != Common.ALDEFENPurchase).ToArray()).Length < messages; i++)
                Thread.Sleep(100);
            return received;
        }

        [Fact]
        public async Task AsyncSaleIsApprovedForTheAskedAmountAndClosedAtTheTerminal()
        {
            PosResult result = await Job(AsyncType.Async, p => Sale(p, "5000"));

            Assert.Equal("00", result.ResponseCode);
            Assert.Equal(Common.GetResponseMessage(ResponseLanguage.Farsi, "00"), result.ResponseDescription);
            Assert.Equal("5000", result.ReqAmount);
            Assert.Equal(TerminalServer.TerminalId, result.TerminalId);
            Assert.Equal(TerminalServer.CardNumberMask, result.CardNumberMask);
            Assert.False(string.IsNullOrEmpty(result.SerialId));
            Assert.False(string.IsNullOrEmpty(result.TraceNumber));
            // The library acknowledged the result, then ended the transaction with its cancel.
            Assert.Equal(new[] { Common.ALDEFENPurchase, Common.ALDEFENAck, Common.ALDEFENCancle }, ReceivedFromTheSale(3));
        }

        [Fact]
        public async Task SyncSaleDeclinedByTheTerminalReturnsTheDeclineCode()
        {
            PosResult result = await Job(AsyncType.Sync, p => Sale(p, "5051"));

            Assert.Equal(TerminalServer.DeclineCode, result.ResponseCode);
            Assert.Null(result.CardNumberMask);
        }

        [Fact]
        public void DisposeDuringASaleCancelsItAtTheTerminalAndReportsNothing()
        {
            int results = 0;
            PcPosFactory pos = Connect(AsyncType.Async, r => Interlocked.Increment(ref results));

            Sale(pos, "5000");
            pos.Dispose();

            ReceivedFromTheSale(2);
            Thread.Sleep(1000);
            Assert.Equal(new[] { Common.ALDEFENPurchase, Common.ALDEFENCancle }, ReceivedFromTheSale(2));
            Assert.Equal(0, results);
        }

        [Fact]
        public void TerminalClosingTheConnectionDuringASaleHasTheLibraryCloseItsEndToo()
        {
            var peer = new TcpListener(IPAddress.Parse(PeerIp), Common.AldeFenPort);
            peer.Start();
            try
            {
                PcPosFactory pos = Connect(AsyncType.Async, ip: PeerIp);
                Sale(pos, "5000");
                using (Socket terminal = peer.AcceptSocket())
                {
                    terminal.ReceiveTimeout = 5000;
                    byte[] buffer = new byte[4096];
                    Assert.True(terminal.Receive(buffer) > 0);
                    // The terminal ends its side of the connection; the library's end is closed in turn.
                    terminal.Shutdown(SocketShutdown.Send);

                    Assert.Equal(0, terminal.Receive(buffer));
                }
                pos.Dispose();
            }
            finally
            {
                peer.Stop();
            }
        }

        [Fact]
        public void SaleIsApprovedWhenTheTerminalsFirstFrameComesInTwoHalves()
        {
            var relay = new TcpListener(IPAddress.Parse(PeerIp), Common.AldeFenPort);
            relay.Start();
            try
            {
                var relayed = new Thread(() => RelayWithTheFirstFrameHalved(relay)) { IsBackground = true };
                relayed.Start();
                PcPosFactory pos = Connect(AsyncType.Sync, ip: PeerIp);
                PosResult result = Sale(pos, "5000");
                pos.Dispose();

                Assert.Equal(("00", "5000"), (result.ResponseCode, result.ReqAmount));
                Assert.True(relayed.Join(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                relay.Stop();
            }
        }

        /// <summary>
        /// Carries one connection between the library and the terminal stand-in as a network may:
        /// the terminal's first frame (its acknowledge) in two segments, half of it in each, the
        /// second a second later (before the terminal's answer). On a thread of its own, as the
        /// stand-in, so that it holds no thread-pool thread that the library's reads need.
        /// </summary>
        private static void RelayWithTheFirstFrameHalved(TcpListener relay)
        {
            try
            {
                using (Socket library = relay.AcceptSocket())
                using (var terminal = new TcpClient(TerminalFixture.Ip, Common.AldeFenPort))
                {
                    Stream toTerminal = terminal.GetStream();
                    Stream toLibrary = new NetworkStream(library);
                    Task up = toLibrary.CopyToAsync(toTerminal).ContinueWith(_ => terminal.Client.Shutdown(SocketShutdown.Send));
                    byte[] frame = new byte[4096];
                    int n = toTerminal.Read(frame, 0, frame.Length);
                    toLibrary.Write(frame, 0, n / 2);
                    Thread.Sleep(1000);
                    toLibrary.Write(frame, n / 2, n - n / 2);
                    toTerminal.CopyTo(toLibrary);
                    up.Wait();
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException)
            {
                // One side closed the connection (or the test stopped the relay).
            }
        }

        [Fact]
        public void SaleOnASerialPortThatIsNotThereFailsAtOnceWithTheReason()
        {
            var pos = new PcPosFactory();
            pos.SetCom("COM9"); // no serial port is named so on Linux
            pos.Initialization(ResponseLanguage.Farsi, 80, AsyncType.Sync);
            PosResult result = Sale(pos, "5000");
            pos.Dispose();

            Assert.Equal("unconnected ISOChannel", result.ResponseDescription);
        }

        [Fact]
        public async Task SaleIsMadeInAProcessWithoutAnEntryAssembly()
        {
            // As under a native COM host, which has no managed entry assembly.
            Assembly entry = Assembly.GetEntryAssembly();
            Assembly.SetEntryAssembly(null);
            try
            {
                Assert.Equal("00", (await Job(AsyncType.Sync, p => Sale(p, "5000"))).ResponseCode);
            }
            finally
            {
                Assembly.SetEntryAssembly(entry);
            }
        }

        [Fact]
        public async Task BillPaymentIsForTheAmountOfItsPaymentIdAndTheBillRequestAnswersWithIt()
        {
            // Bill 1234567890125 (electricity), payment id 1234 thousand rials, year 5, period 01.
            PosResult paid = await Job(AsyncType.Sync, p => p.BillPayment("1234567890125", "123450115", string.Empty, string.Empty));
            PosResult asked = await Job(AsyncType.Sync, p => p.BillRequest());

            Assert.Equal("00", paid.ResponseCode);
            Assert.Equal(Common.GetBillAmount("123450115"), paid.ReqAmount);
            Assert.Equal((paid.RRN, paid.ReqAmount), (asked.RRN, asked.ReqAmount));
        }

        [Fact]
        public async Task PhoneBillIsQuotedAndPaidForItsNumberAndTerm()
        {
            PosResult quoted = await Job(AsyncType.Async, p => p.MCIBillInquery("09121234567", PhoneBillType.MidTerm));
            PosResult paid = await Job(AsyncType.Async, p => p.TCIBillPayment("02188776567", PhoneBillType.EndTerm, string.Empty, string.Empty));

            // A thousand rials for each of the number's last three digits and one more, twice at the end of the term.
            Assert.Equal("568000", quoted.ReqAmount);
            Assert.Equal(("00", "1136000"), (paid.ResponseCode, paid.ReqAmount));
        }

        [Fact]
        public async Task ChargesAreForTheAskedAmountAndTheTopUpForTheAskedNumber()
        {
            const string amount = "<Charge><Amount>20000</Amount></Charge>";
            PosResult pin = await Job(AsyncType.Sync, p => p.PinCharge(amount, string.Empty));
            PosResult topUp = await Job(AsyncType.Sync, p => p.TopupCharge("09351112233", amount, string.Empty));

            Assert.Equal(("20000", pin.SerialId), (pin.ReqAmount, pin.ChargeSerial));
            Assert.Equal(("20000", "09351112233"), (topUp.ReqAmount, topUp.ChargeEmergencyNumber));
        }

        [Fact]
        public async Task BalanceFallsByTheAmountOfASale()
        {
            PosResult before = await Job(AsyncType.Sync, p => p.Balance());
            await Job(AsyncType.Sync, p => Sale(p, "5000"));
            PosResult after = await Job(AsyncType.Sync, p => p.Balance());

            Assert.Equal(5000, long.Parse(before.ReqAmount) - long.Parse(after.ReqAmount));
        }

        [Fact]
        public async Task ReportFromASalesSerialListsThatSaleAndSumsItsAmount()
        {
            PosResult sale = await Job(AsyncType.Sync, p => Sale(p, "6000"));
            PosResult list = await Job(AsyncType.Async, p => p.GetReport(ReportAction.List, ReportFilterType.BySerial, null, null, sale.SerialId, null, null, null));
            PosResult sum = await Job(AsyncType.Async, p => p.GetReport(ReportAction.Sum, ReportFilterType.BySerial, null, null, sale.SerialId, null, null, null));

            XElement listed = Assert.Single(XDocument.Parse(list.ReportXml).Root.Elements());
            Assert.Equal((sale.RRN, "6000"), ((string)listed.Element("RRN"), (string)listed.Element("Amount")));
            XElement sums = XDocument.Parse(sum.ReportXml).Root;
            Assert.Equal(("1", "6000"), ((string)sums.Element("BuyCount"), (string)sums.Element("BuySum")));
        }

        [Fact]
        public async Task InquiryAnswersTheSaleWithTheAskedRrnAndNoTransactionForAnUnknownOne()
        {
            PosResult sale = await Job(AsyncType.Sync, p => Sale(p, "7000"));
            PosResult found = await Job(AsyncType.Sync, p => p.Inquiry(sale.RRN));
            PosResult unknown = await Job(AsyncType.Sync, p => p.Inquiry("000000000000"));

            Assert.Equal((sale.RRN, sale.SerialId, "7000"), (found.RRN, found.SerialId, found.ReqAmount));
            Assert.Equal("08", unknown.ResponseCode);
        }

        [Fact]
        public async Task AuthorisedOperationsAreReadFromTheTerminalsAnswer()
        {
            PosResult result = await Job(AsyncType.Sync, p => p.GetAuthorizedOperations());

            Assert.True(result.IsBillValidOperation && result.IsPurchaseValidOperation && result.IsPaymentServiceOperation);
            Assert.Equal(typeof(TerminalServer).Assembly.GetName().Version.ToString(), result.POS_Version);
        }

        [Fact]
        public async Task LastReceiptIsTheLastSale()
        {
            PosResult sale = await Job(AsyncType.Sync, p => Sale(p, "8000"));
            PosResult receipt = await Job(AsyncType.Sync, p => p.PrintLastReciept());

            Assert.Equal((sale.RRN, "8000"), (receipt.RRN, receipt.ReqAmount));
        }
    }
}

using System;
using System.Linq;
using System.Net;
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
    /// Sales through PcPosFactory over LAN, made as the agent's PosService makes them.
    /// </summary>
    public class TerminalTests : IClassFixture<TerminalFixture>
    {
        private readonly TerminalServer _terminal;

        public TerminalTests(TerminalFixture fixture)
        {
            _terminal = fixture.Terminal;
            _terminal.Received.Clear();
        }

        private static PcPosFactory Connect(AsyncType asyncType, ALDEFENPosResultReceivedDelegate onResult = null)
        {
            var pos = new PcPosFactory();
            pos.SetLan(TerminalFixture.Ip);
            if (onResult != null)
                pos.PosResultReceived += onResult;
            pos.Initialization(ResponseLanguage.Farsi, 80, asyncType);
            return pos;
        }

        private static PosResult Sale(PcPosFactory pos, string amount)
        {
            return pos.PcStarterPurchase(amount, string.Empty, string.Empty, "1700000000", string.Empty, string.Empty, string.Empty, -1, string.Empty, -1);
        }

        private void WaitForTerminal(int messages)
        {
            for (int i = 0; i < 50 && _terminal.Received.Count < messages; i++)
                Thread.Sleep(100);
        }

        [Fact]
        public async Task AsyncSaleIsApprovedForTheAskedAmountAndClosedAtTheTerminal()
        {
            var done = new TaskCompletionSource<PosResult>();
            PcPosFactory pos = Connect(AsyncType.Async, r => done.TrySetResult(r));

            Sale(pos, "5000");

            Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(20))));
            PosResult result = await done.Task;
            Assert.Equal("00", result.ResponseCode);
            Assert.Equal(Common.GetResponseMessage(ResponseLanguage.Farsi, "00"), result.ResponseDescription);
            Assert.Equal("5000", result.ReqAmount);
            Assert.Equal(TerminalServer.TerminalId, result.TerminalId);
            Assert.Equal(TerminalServer.CardNumberMask, result.CardNumberMask);
            Assert.False(string.IsNullOrEmpty(result.SerialId));
            Assert.False(string.IsNullOrEmpty(result.TraceNumber));
            pos.Dispose();
            // The library acknowledged the result, then ended the transaction with its cancel.
            WaitForTerminal(3);
            Assert.Equal(new[] { Common.ALDEFENPurchase, Common.ALDEFENAck, Common.ALDEFENCancle }, _terminal.Received.ToArray());
        }

        [Fact]
        public void SyncSaleDeclinedByTheTerminalReturnsTheDeclineCode()
        {
            PcPosFactory pos = Connect(AsyncType.Sync);

            PosResult result = Sale(pos, "5051");

            Assert.Equal(TerminalServer.DeclineCode, result.ResponseCode);
            Assert.Null(result.CardNumberMask);
            pos.Dispose();
        }

        [Fact]
        public void DisposeDuringASaleCancelsItAtTheTerminalAndReportsNothing()
        {
            int results = 0;
            PcPosFactory pos = Connect(AsyncType.Async, r => Interlocked.Increment(ref results));

            Sale(pos, "5000");
            pos.Dispose();

            WaitForTerminal(2);
            Thread.Sleep(1000);
            Assert.Equal(new[] { Common.ALDEFENPurchase, Common.ALDEFENCancle }, _terminal.Received.ToArray());
            Assert.Equal(0, results);
        }
    }
}

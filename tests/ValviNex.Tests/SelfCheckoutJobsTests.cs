using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using DALLEVO.PcPos.Infrastructure;
using ValviNex.Services;
using Xunit;

namespace ValviNex.Tests;

/// <summary>
/// The self-checkout kiosk's jobs through the agent's own routes: card payments with each bank's
/// terminal (stubs/PosTerminal in process for Saman and Parsian, the bank SDK stand-ins for the
/// others; all on 127.0.0.1), receipt printer status, the NFC card, the kiosk's log and its POS
/// settings.
/// </summary>
[Collection("Agent")]
public class SelfCheckoutJobsTests(AgentFixture agent)
{
    [Theory]
    [InlineData("saman", "error_insufficient_deposit")]
    [InlineData("parsian", "error_insufficient_deposit")]
    [InlineData("pasargad", "error_insufficient_deposit")]
    [InlineData("mellat", "error")]
    [InlineData("sadad", "error_insufficient_deposit")]
    [InlineData("ap", "error_insufficient_deposit")]
    public async Task CardPaymentEndsInTheTerminalsAnswer(string posType, string declinedStatus)
    {
        var parsianPort = AgentFixture.FreePort();
        using var saman = new PosTerminal.TerminalServer(IPAddress.Loopback, false);
        using var parsian = new PosTerminal.ParsianServer(IPAddress.Loopback, parsianPort, false);
        if (posType == "saman") saman.Start();
        if (posType == "parsian") parsian.Start();
        var configs = new Dictionary<string, string> { ["posType"] = posType, ["posIp"] = "127.0.0.1" };
        if (posType == "parsian") configs["posIpPort"] = parsianPort.ToString();

        await WithPosConfig(configs, async () =>
        {
            Assert.Contains($"\"posType\":\"{posType}\"", File.ReadAllText(Path.Combine(agent.DataDir, "config.json")));
            var approved = await Pay(12000);
            Assert.Equal("success", (string)approved["posStatus"]);
            Assert.Equal(12000m, (decimal)approved["posResponse"]["amount"]);
            // The terminals decline a whole amount ending in 51 with the bank's code 51.
            var declined = await Pay(12051);
            Assert.Equal(declinedStatus, (string)declined["posStatus"]);
            Assert.True((bool)declined["hasError"]);
        });
    }

    [Fact]
    public async Task CancelStopsTheSaleAtTheTerminal()
    {
        using var saman = new PosTerminal.TerminalServer(IPAddress.Loopback, false);
        saman.Start();
        await WithPosConfig(new() { ["posType"] = "saman", ["posIp"] = "127.0.0.1" }, async () =>
        {
            await agent.Client().PostAsJsonAsync("/Api/v1/SelfCheckout/Pos/", new { requestId = Guid.NewGuid(), amount = 12000 });
            for (var i = 0; i < 100 && saman.Received.IsEmpty; i++) await Task.Delay(20);
            await agent.Client().GetAsync("/Api/v1/SelfCheckout/Pos/Cancel");
            // Past the moment the terminal would have answered the sale.
            await Task.Delay(1000);
            Assert.Contains(Common.ALDEFENCancle, saman.Received);
            var status = await Status();
            Assert.False((bool)status["completed"]);
            Assert.Equal("inprogress", (string)status["posStatus"]);
        });
    }

    [Fact]
    public async Task CancelEndsAParsianSaleTheTerminalHasNotAnswered()
    {
        await WithWaitingParsianTerminal(async sell =>
        {
            using var sale = await sell(12000);
            // The customer takes a while: the agent's reader thread is waiting on the terminal.
            await Task.Delay(500);
            await agent.Client().GetAsync("/Api/v1/SelfCheckout/Pos/Cancel");
            Assert.Equal("error_pos_connection", (string)(await Follow())["posStatus"]);
        });
    }

    [Fact]
    public async Task ASaleStartedWhileAnEarlierOneWaitsEndsInItsOwnAnswer()
    {
        await WithWaitingParsianTerminal(async sell =>
        {
            using var first = await sell(12000);
            // The kiosk starts the sale again, for another amount.
            using var second = await sell(13000);
            // The customer takes a while; the first sale's connection is gone by now.
            await Task.Delay(500);
            Assert.Equal("inprogress", (string)(await Status())["posStatus"]);

            var answer = "{\"resp\":\"0\",\"amount\":\"13000\",\"pan\":\"603799******0001\",\"terminal\":\"10000001\",\"serial\":\"000001\",\"rrn\":\"000001\"}";
            await second.GetStream().WriteAsync(Encoding.ASCII.GetBytes(answer.Length.ToString("0000") + answer));
            var status = await Follow();
            Assert.Equal("success", (string)status["posStatus"]);
            Assert.Equal(13000m, (decimal)status["posResponse"]["amount"]);
        });
    }

    [Fact]
    public async Task ReceiptPrinterStatusIsThePrintersAnswer()
    {
        var answer = JsonNode.Parse(await agent.Client().GetStringAsync("/Api/v1/SelfCheckout/Printer/Status"));
        Assert.Equal("0", (string)answer["data"]["result"]);
    }

    [Fact]
    public async Task NfcRoutesReadTheCardOnTheReader()
    {
        var nfc = agent.Service<NfcService>();
        if (!nfc.Initialized) nfc.Initialize();
        // The reader's watch reads the card once when it first sees it; let that finish first.
        for (var i = 0; i < 100 && nfc.CardUid == string.Empty; i++) await Task.Delay(20);
        var client = agent.Client();

        var uid = JsonNode.Parse(await client.GetStringAsync("/Api/v1/SelfCheckout/Nfc/Uid"))["data"];
        var atr = JsonNode.Parse(await client.GetStringAsync("/Api/v1/SelfCheckout/Nfc/Atr"))["data"];
        var both = JsonNode.Parse(await client.GetStringAsync("/Api/v1/SelfCheckout/Nfc/"))["data"];

        Assert.Equal("E34F2A19", (string)uid["result"]);
        Assert.Equal("3B8F8001804F0CA000000306030001000000006A", (string)atr["result"]);
        Assert.Equal(((string)atr["result"], (string)uid["result"]), ((string)both["result"], (string)both["data"]));
    }

    [Fact]
    public async Task KioskLogLandsInTheAgentsLogAtItsLevel()
    {
        var id = Guid.NewGuid().ToString("N");
        var client = agent.Client();
        await client.PostAsJsonAsync("/Api/v1/SelfCheckout/Log", new { type = "error", title = "kiosk", message = id });
        await client.PostAsJsonAsync("/Api/v1/SelfCheckout/Log", new { title = "kiosk", message = id + "-info" });

        var log = string.Concat(Directory.GetFiles(Path.Combine(agent.DataDir, "logs")).Select(File.ReadAllText));
        Assert.Contains($"|ERROR|ValviNex.Controllers.SelfCheckoutController|kiosk:  {id} ", log);
        Assert.Contains($"|INFO|ValviNex.Controllers.SelfCheckoutController|kiosk:  {id}-info ", log);
    }

    /// <summary>Starts a sale and follows it until it is completed (a few seconds at most).</summary>
    private async Task<JsonNode> Pay(decimal amount)
    {
        var started = await agent.Client().PostAsJsonAsync("/Api/v1/SelfCheckout/Pos/", new { requestId = Guid.NewGuid(), amount });
        Assert.True((bool)JsonNode.Parse(await started.Content.ReadAsStringAsync())["result"]);
        return await Follow();
    }

    private async Task<JsonNode> Follow()
    {
        var status = await Status();
        for (var i = 0; i < 150 && !(bool)status["completed"]; i++)
        {
            await Task.Delay(100);
            status = await Status();
        }
        return status;
    }

    private async Task<JsonNode> Status() =>
        JsonNode.Parse(await agent.Client().GetStringAsync("/Api/v1/SelfCheckout/Pos/Status"))["data"];

    /// <summary>
    /// Runs the body against a Parsian terminal that takes each sale and waits for the customer's
    /// card; sell starts a sale through the kiosk's route and gives the terminal's end of it.
    /// </summary>
    private async Task WithWaitingParsianTerminal(Func<Func<decimal, Task<TcpClient>>, Task> body)
    {
        var terminal = new TcpListener(IPAddress.Loopback, 0);
        terminal.Start();
        try
        {
            var port = ((IPEndPoint)terminal.LocalEndpoint).Port.ToString();
            await WithPosConfig(new() { ["posType"] = "parsian", ["posIp"] = "127.0.0.1", ["posIpPort"] = port }, () => body(async amount =>
            {
                await agent.Client().PostAsJsonAsync("/Api/v1/SelfCheckout/Pos/", new { requestId = Guid.NewGuid(), amount });
                var sale = await terminal.AcceptTcpClientAsync();
                await sale.GetStream().ReadAtLeastAsync(new byte[64], 1);
                return sale;
            }));
        }
        finally
        {
            terminal.Stop();
        }
    }

    /// <summary>
    /// Saves POS settings through the kiosk's own route, then puts the earlier ones back the same
    /// way (settings that were absent are taken out again).
    /// </summary>
    private async Task WithPosConfig(Dictionary<string, string> configs, Func<Task> body)
    {
        var states = agent.Service<AppStaticsService>().AppStates;
        var before = configs.Keys.Where(states.ContainsKey).ToDictionary(k => k, k => states[k]);
        try
        {
            var saved = await agent.Client().PostAsJsonAsync("/Api/v1/SelfCheckout/Configs/", configs);
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            await body();
        }
        finally
        {
            foreach (var key in configs.Keys.Except(before.Keys)) states.Remove(key);
            await agent.Client().PostAsJsonAsync("/Api/v1/SelfCheckout/Configs/", before);
        }
    }
}

using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using NAudio.Wave;
using Newtonsoft.Json.Linq;
using ValviNex.Models.Queue;
using ValviNex.Services;
using Xunit;

namespace ValviNex.Tests;

/// <summary>
/// The queue jobs: the local queue system on port 6248, its tickets and spoken announcements, the
/// queue cache in front of the cloud's queue service, and the dot-matrix display frames.
/// </summary>
[Collection("Agent")]
public class QueueJobsTests(AgentFixture agent)
{
    /// <summary>
    /// These ids must match the cloud data's department, queues and counters; Counter12 is counter
    /// number 12.
    /// </summary>
    private const string Department = "5b2e8f10-7c3a-4d6e-9f21-0a1b2c3d4e01";
    private const string Queue1 = "5b2e8f10-7c3a-4d6e-9f21-0a1b2c3d4e11";
    private const string Queue2 = "5b2e8f10-7c3a-4d6e-9f21-0a1b2c3d4e12";
    private const string Counter1 = "5b2e8f10-7c3a-4d6e-9f21-0a1b2c3d4e21";
    private const string Counter12 = "5b2e8f10-7c3a-4d6e-9f21-0a1b2c3d4e22";

    [Fact]
    public async Task LocalQueueActivatesResetsAndSwitchesItselfOffAfterMidnight()
    {
        var queue = await ActivateLocalQueueAsync();
        try
        {
            var local = agent.Service<QueueLocalService>();
            // x-agent-queue-local tells whether the local queue or the cloud answered.
            Assert.Equal("true", (await queue.GetAsync($"Api/v1/Department/demo-key/{Department}")).Headers.GetValues("x-agent-queue-local").Single());
            await IssueAsync(queue, Queue1);
            // Issuing a ticket sets deactivation to the next midnight.
            Assert.Equal(DateTime.Today.AddDays(1), local.QmsConfig.AutoDeactivationDate);

            // A reset empties the tickets, so numbering starts again at the queue's minimum.
            await agent.Client().GetAsync("/Api/v1/Remote/Qms/Activate?state=reset");
            Assert.Empty(local.QmsConfig.Tickets);
            Assert.Equal(1, (int)(await IssueAsync(queue, Queue1))["ticketNumber"]);

            // The ten-minute check after midnight.
            local.QmsConfig.AutoDeactivationDate = DateTime.Today;
            typeof(QueueLocalService).GetMethod("_checkupTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(local, [null, null]);
            Assert.False(local.IsReadyAndActive);
            Assert.Null(local.QmsConfig.Department);
            Assert.Equal("false", (await queue.GetAsync($"Api/v1/Department/demo-key/{Department}")).Headers.GetValues("x-agent-queue-local").Single());
        }
        finally { await DeactivateAsync(); }
    }

    [Fact]
    public async Task DepartmentsAndCountersComeFromTheLocalCopy()
    {
        var queue = await ActivateLocalQueueAsync();
        try
        {
            foreach (var path in new[] { $"Api/v1/Department/{Department}", $"Api/v1/Department/{Department}/Counter/{Counter1}", $"Api/v1/Department/demo-key/{Department}" })
            {
                var queues = (JArray)(await GetJsonAsync(queue, path))["data"]["value"]["queues"];
                // Queue1 spans 1–100 and Queue2 101–200, in the same form on all three routes.
                Assert.Equal(new[] { 1, 100, 101, 200 }, queues.SelectMany(q => new[] { (int)q["minTicketNumber"], (int)q["maxTicketNumber"] }));
                Assert.All(queues, q => Assert.True((bool)q["queueAnnouncementConfig"]["isEnabled"]));
            }

            Assert.Equal(12, (int)(await GetJsonAsync(queue, $"Api/v1/Counter/{Counter12}"))["data"]["result"]["number"]);
            // An unknown counter id gives 404.
            Assert.Equal(HttpStatusCode.NotFound, (await queue.GetAsync($"Api/v1/Counter/{Guid.NewGuid()}")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await queue.GetAsync($"Api/v1/Counter/{Counter1}/PassKey/1234")).StatusCode);
        }
        finally { await DeactivateAsync(); }
    }

    [Fact]
    public async Task TicketsAreNumberedPerQueueAndEachStepLeavesItsState()
    {
        var queue = await ActivateLocalQueueAsync();
        try
        {
            var a = await IssueAsync(queue, Queue1);
            var b = await IssueAsync(queue, Queue1);
            var c = await IssueAsync(queue, Queue1);
            var d = await IssueAsync(queue, Queue2);
            // Each queue numbers its own tickets from its minimum: Queue1 gives 1, 2, 3 and Queue2
            // starts at 101.
            Assert.Equal(new[] { 1, 2, 3, 101 }, new[] { a, b, c, d }.Select(t => (int)t["ticketNumber"]));
            Assert.Equal(2, (int)(await GetJsonAsync(queue, $"Api/v1/Ticket/{Department}/{b["id"]}"))["resultData"]["ticket"]["number"]);

            var summoned = await SummonAsync(queue, Queue1, Counter1);
            Assert.Equal((string)a["id"], (string)summoned["id"]);
            Assert.Equal((string)a["id"], (string)(await GetJsonAsync(queue, $"Api/v1/Ticket/LastSummoned/{Counter1}"))["resultData"]["ticket"]["id"]);
            Assert.Equal(1, (int)(await GetJsonAsync(queue, $"Api/v1/Display/demo-key/{Department}/"))["data"]["result"].Single()["counter"]["number"]);

            Assert.Equal(HttpStatusCode.OK, (await queue.GetAsync($"Api/v1/Ticket/Revoke/{Counter1}/{b["id"]}")).StatusCode);
            // Revoking a ticket that is already revoked gives 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await queue.GetAsync($"Api/v1/Ticket/Revoke/{Counter1}/{b["id"]}")).StatusCode);
            Assert.Equal(new[] { (string)c["id"] }, await WaitingAsync(queue, Queue1, Counter1));

            // Passing c to Queue2 puts it behind the ticket already waiting there.
            Assert.Equal(HttpStatusCode.OK, (await queue.GetAsync($"Api/v1/Ticket/Pass/{Counter1}/{c["id"]}/{Queue2}")).StatusCode);
            Assert.Empty(await WaitingAsync(queue, Queue1, Counter1));
            Assert.Equal(new[] { (string)d["id"], (string)c["id"] }, await WaitingAsync(queue, Queue2, Counter12));

            // Delaying d by 1 moves it one place back, behind c.
            Assert.Equal(HttpStatusCode.OK, (await queue.GetAsync($"Api/v1/Ticket/Delay/{Counter12}/{d["id"]}/1")).StatusCode);
            Assert.Equal(new[] { (string)c["id"], (string)d["id"] }, await WaitingAsync(queue, Queue2, Counter12));

            // doneTicket closes a in the same call that summons the next ticket.
            var next = await SummonAsync(queue, Queue2, Counter12, $"?doneTicket={a["id"]}");
            Assert.Equal((string)c["id"], (string)next["id"]);
            // A passed ticket records its source queue as "queueId#…".
            Assert.StartsWith(Queue1 + "#", (string)next["passedByQueueId"]);
            Assert.True((bool)(await GetJsonAsync(queue, $"Api/v1/Ticket/{Department}/{a["id"]}"))["resultData"]["ticket"]["isDone"]);
        }
        finally { await DeactivateAsync(); }
    }

    [Fact]
    public async Task TicketsIssuedAtTheSameTimeEachGetANumberOfTheirOwn()
    {
        var queue = await ActivateLocalQueueAsync();
        try
        {
            // A few rounds, as the kiosks' requests only now and then meet in the same moment.
            for (var round = 0; round < 10; round++)
            {
                await agent.Client().GetAsync("/Api/v1/Remote/Qms/Activate?state=reset");
                // 90 issues start at once on pool threads; 90 fits within Queue1's range of 100.
                // The numbers must be exactly 1..90, with no repeats and no gaps.
                var tickets = await Task.WhenAll(Enumerable.Range(0, 90).Select(_ => Task.Run(() => IssueAsync(queue, Queue1))));
                Assert.Equal(Enumerable.Range(1, 90), tickets.Select(t => (int)t["ticketNumber"]).Order());
                Assert.Equal(90, agent.Service<QueueLocalService>().QmsConfig.Tickets.Count);
            }
        }
        finally { await DeactivateAsync(); }
    }

    [Fact]
    public async Task AQueueConfigCutShortIsPassedOverAndLaterSavesGoThrough()
    {
        var configPath = Path.Combine(agent.DataDir, "config-qms.json");
        var saved = File.ReadAllText(configPath);
        // Keeping only the first half of the file leaves JSON that cannot be parsed.
        File.WriteAllText(configPath, saved[..(saved.Length / 2)]);
        var load = (Task)typeof(QueueLocalService).GetMethod("LoadLocalQmsConfigFileAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(agent.Service<QueueLocalService>(), null)!;
        // WhenAny waits for the load to end without rethrowing any fault it raises.
        await Task.WhenAny(load);

        // Deactivating saves the config.
        await DeactivateAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.NotNull(Newtonsoft.Json.JsonConvert.DeserializeObject<QmsConfig>(File.ReadAllText(configPath)));
    }

    [Fact]
    public async Task SummonAndRecallAnnounceNumberToCounterAsAPlayableMp3()
    {
        var queue = await ActivateLocalQueueAsync();
        try
        {
            var ticket = await IssueAsync(queue, Queue2);
            await SummonAsync(queue, Queue2, Counter12);
            // "non" is the value the announce poll starts from, so this returns the first
            // announcement.
            var first = (await GetJsonAsync(queue, $"Api/v1/Ticket/Announce/demo-key/{Department}/non"))["resultData"]["announcement"];
            // The hash is "_" + counter to three digits + "_" + ticket; counter 12 with ticket 101
            // gives "_012_101".
            Assert.Equal(("_012_101", "created"), ((string)first["hash"], (string)first["status"]));

            var file = await queue.GetAsync("Api/v1/Ticket/Announce/File/demo-key/_012_101");
            Assert.Equal("audio/mpeg", file.Content.Headers.ContentType.MediaType);
            // "number" 101 "to counter" 12, cut from the shipped recording.
            // LAME adds about a quarter second of encoder delay and padding.
            var seconds = Clips("number", "100+", "1", "counter", "*12");
            Assert.InRange(Mp3Seconds(await file.Content.ReadAsByteArrayAsync()), seconds + 0.15, seconds + 0.35);

            Assert.Equal(HttpStatusCode.OK, (await queue.GetAsync($"Api/v1/Ticket/Recall/{ticket["id"]}")).StatusCode);
            var recall = (await GetJsonAsync(queue, $"Api/v1/Ticket/Announce/demo-key/{Department}/{first["id"]}"))["resultData"]["announcement"];
            // A recall makes a new announcement with the same hash, so the audio is reused.
            Assert.NotEqual((string)first["id"], (string)recall["id"]);
            Assert.Equal("_012_101", (string)recall["hash"]);
        }
        finally { await DeactivateAsync(); }
    }

    [Fact]
    public async Task QueueCacheAnswersWhileTheCloudIsStopped()
    {
        var queue = QueueClient();
        var fromCloud = await queue.GetAsync($"Api/v1/Department/demo-key/{Department}");
        Assert.Equal(HttpStatusCode.OK, fromCloud.StatusCode);
        // Fetching "sample" while the cloud is up fills the cache for the check below.
        Assert.Equal(HttpStatusCode.OK, (await queue.GetAsync("Api/v1/Ticket/Announce/File/demo-key/sample")).StatusCode);
        agent.StopCloud();
        try
        {
            var cached = await queue.GetAsync($"Api/v1/Department/demo-key/{Department}");
            Assert.Equal("true", cached.Headers.GetValues("x-agent-queue-cache").Single());
            // The cached body must match the cloud's reply byte for byte.
            Assert.Equal(await fromCloud.Content.ReadAsStringAsync(), await cached.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, (await queue.GetAsync("Api/v1/Ticket/Announce/File/demo-key/sample")).StatusCode);

            // A file named "_counter_ticket" is cut from the recording here.
            var built = await queue.GetAsync("Api/v1/Ticket/Announce/File/demo-key/_005_042");
            // For counter 5 and ticket 42 the cut is "40+", "2" and "*5".
            var seconds = Clips("number", "40+", "2", "counter", "*5");
            Assert.InRange(Mp3Seconds(await built.Content.ReadAsByteArrayAsync()), seconds + 0.15, seconds + 0.35);
        }
        finally { agent.StartCloud(); }
    }

    [Fact]
    public async Task AnAnnouncementDownloadBrokenOffIsNotKeptInTheCache()
    {
        // 3,000,000 bytes, so the transfer is far from done when the reader leaves after 1,000.
        var length = 3_000_000;
        File.WriteAllBytes(Path.Combine(agent.CloudDataDir, "queue", "announce", "long.mp3"), new byte[length]);
        var queue = QueueClient();
        using (var response = await queue.GetAsync("Api/v1/Ticket/Announce/File/demo-key/long", HttpCompletionOption.ResponseHeadersRead))
        {
            // The display goes away after the first bytes.
            await (await response.Content.ReadAsStreamAsync()).ReadAtLeastAsync(new byte[1000], 1000);
        }

        var again = await queue.GetAsync("Api/v1/Ticket/Announce/File/demo-key/long");
        // The full length proves the cut-off copy was not served from the cache.
        Assert.Equal(length, (await again.Content.ReadAsByteArrayAsync()).Length);
    }

    [Fact]
    public async Task BranchAgentsAskTheCloudForTheirBranchDepartment()
    {
        var states = agent.Service<AppStaticsService>().AppStates;
        var queueService = agent.Service<QueueService>();
        states["defaultLayout"] = "queue-display";
        states["branchId"] = "north";
        // Re-reads defaultLayout and branchId from the app states.
        queueService.BranchConfigsUpdate();
        try
        {
            var response = await QueueClient().GetAsync($"Api/v1/Department/demo-key/{Department}");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("5b2e8f10-7c3a-4d6e-9f21-0a1b2c3d4e02", response.Headers.GetValues("x-agent-queue-branchdepartmentid").Single());
            Assert.Equal("5b2e8f10-7c3a-4d6e-9f21-0a1b2c3d4e02", states["branchDepartmentId"]);
        }
        finally
        {
            states.Remove("defaultLayout");
            states.Remove("branchId");
            states.Remove("branchDepartmentId");
            queueService.BranchConfigsUpdate();
            // Saves the restored states so the branch keys do not stay in the saved file.
            await agent.Service<AppStaticsService>().SaveAppStates();
        }
    }

    [Fact]
    public async Task DotMatrixDisplaysGetTheCallOverTcpAndUdp()
    {
        var queueService = agent.Service<QueueService>();
        var config = typeof(QueueService).GetProperty(nameof(QueueService.DotMatrixDisplayConfig))!;
        var poll = typeof(QueueService).GetMethod("AnnouncePollingTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var pollTimer = typeof(QueueService).GetField("_announcePollingTimer", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Port 0 lets the system pick a free port.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Asks for the department once first, so the cloud's queue data is in place before the
        // poll.
        await QueueClient().GetAsync($"Api/v1/Department/demo-key/{Department}");
        try
        {
            // The announcement poll hands the cloud's call (ticket 101 to counter 1) to the display.
            config.SetValue(queueService, new DotMatrixDisplayConfig { Type = "network", Ip = "127.0.0.1", Port = ((IPEndPoint)tcp.LocalEndpoint).Port.ToString(), Protocol = "tcp" });
            poll.Invoke(queueService, [null, null]);
            using (var display = await tcp.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10)))
            {
                var frame = new MemoryStream();
                // CopyToAsync reads until the display end closes, so the agent must close the
                // connection after sending its frame.
                await display.GetStream().CopyToAsync(frame).WaitAsync(TimeSpan.FromSeconds(5));
                Assert.Equal("02000D09005380C0016185C6016280C103", Convert.ToHexString(frame.ToArray()));
            }

            config.SetValue(queueService, new DotMatrixDisplayConfig { Type = "network", Ip = "127.0.0.1", Port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port.ToString(), Protocol = "udp" });
            queueService.DotMatrixDispatcher(new AnnouncementItem { TicketNumber = 300, CounterNumber = 12 });
            var datagram = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal("02000D09005380C00C618CC20C6281C103", Convert.ToHexString(datagram.Buffer));
        }
        finally
        {
            await Task.Delay(200);
            ((System.Timers.Timer)pollTimer.GetValue(queueService)).Stop();
            typeof(QueueService).GetField("_announceByPollingActive", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(queueService, false);
            typeof(QueueService).GetField("_announcePollingLastId", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(queueService, "non");
            config.SetValue(queueService, null);
            tcp.Stop();
        }
    }

    [Fact]
    public async Task DotMatrixDisplaysOnASerialPortGetTheCall()
    {
        // The display's cable: a pseudo-terminal whose other end the agent opens by the name COM7.
        var cable = posix_openpt(O_RDWR | O_NOCTTY);
        // POSIX requires grantpt and unlockpt before the other end can be opened.
        grantpt(cable);
        unlockpt(cable);
        var comPath = Path.Combine(agent.DataDir, "COM7");
        // The agent opens COM7 under DataDir, which now links to the pseudo-terminal's other end.
        File.CreateSymbolicLink(comPath, Marshal.PtrToStringAnsi(ptsname(cable))!);
        // The stream owns the descriptor and closes it when disposed.
        using var display = new FileStream(new SafeFileHandle(cable, true), FileAccess.Read);
        var queueService = agent.Service<QueueService>();
        var config = typeof(QueueService).GetProperty(nameof(QueueService.DotMatrixDisplayConfig))!;
        try
        {
            // The port setting carries its baud rate after a colon.
            config.SetValue(queueService, new DotMatrixDisplayConfig { Type = "behsam", Port = "COM7:9600" });
            queueService.DotMatrixDispatcher(new AnnouncementItem { TicketNumber = 300, CounterNumber = 2 });
            var frame = new byte[4];
            await display.ReadAtLeastAsync(frame, frame.Length).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal("C205122C", Convert.ToHexString(frame));
        }
        finally
        {
            config.SetValue(queueService, null);
            File.Delete(comPath);
        }
    }

    /// <summary>
    /// Linux values of these open flags.
    /// </summary>
    private const int O_RDWR = 2, O_NOCTTY = 0x100;

    [DllImport("libc")]
    private static extern int posix_openpt(int flags);

    [DllImport("libc")]
    private static extern int grantpt(int fd);

    [DllImport("libc")]
    private static extern int unlockpt(int fd);

    [DllImport("libc")]
    private static extern IntPtr ptsname(int fd);

    /// <summary>A client on the queue's LAN port (ProxyMiddleware reads the port from the Host).</summary>
    private HttpClient QueueClient()
    {
        var client = agent.Client();
        client.BaseAddress = new Uri("http://localhost:6248/");
        return client;
    }

    /// <summary>The default department comes through the queue cache from the cloud; then the local queue starts.</summary>
    private async Task<HttpClient> ActivateLocalQueueAsync()
    {
        var queue = QueueClient();
        await queue.GetAsync($"Api/v1/Department/demo-key/{Department}");
        // Waits up to 5 s for the default department to arrive from the cloud.
        for (var i = 0; i < 50 && agent.Service<QueueService>().DefaultDepartment == null; i++) await Task.Delay(100);
        var activated = await GetJsonAsync(agent.Client(), "/Api/v1/Remote/Qms/Activate?state=activate");
        Assert.True((bool)activated["data"]["success"]);
        return queue;
    }

    private async Task DeactivateAsync() => await agent.Client().GetAsync("/Api/v1/Remote/Qms/Activate?state=deactivate");

    private static async Task<JObject> GetJsonAsync(HttpClient client, string path)
    {
        var response = await client.GetAsync(path);
        Assert.True(response.IsSuccessStatusCode, path + " " + response.StatusCode);
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    private static async Task<JToken> IssueAsync(HttpClient queue, string queueId)
    {
        var response = await queue.PostAsync($"Api/v1/Ticket/Issue/demo-key/{queueId}/false", new StringContent("{}", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JObject.Parse(await response.Content.ReadAsStringAsync())["resultData"]["ticket"];
    }

    private static async Task<JToken> SummonAsync(HttpClient queue, string queueId, string counterId, string query = "")
    {
        var response = await queue.PostAsync($"Api/v1/Ticket/Summon/{queueId}/{counterId}/{query}", new StringContent("{}", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JObject.Parse(await response.Content.ReadAsStringAsync())["resultData"]["ticket"];
    }

    private static async Task<string[]> WaitingAsync(HttpClient queue, string queueId, string counterId) =>
        (await GetJsonAsync(queue, $"Api/v1/Tickets/{queueId}/{counterId}/false/false"))["resultData"]["queues"].Select(t => (string)t["id"]).ToArray();

    /// <summary>Length of the named clips in the shipped recording's index.</summary>
    private double Clips(params string[] labels)
    {
        // Each index line is "start,end,label", and a clip's length is end minus start, in
        // seconds.
        var index = File.ReadAllLines(Path.Combine(agent.DataDir, "Announcement", "numbers.txt")).Select(l => l.Split(',')).ToDictionary(p => p[2], p => double.Parse(p[1]) - double.Parse(p[0]));
        return labels.Sum(l => index[l]);
    }

    /// <summary>Walks the MP3 frame by frame; a stream that is not MP3 has no frames.</summary>
    private static double Mp3Seconds(byte[] bytes)
    {
        using var mp3 = new MemoryStream(bytes);
        var samples = 0.0;
        // LoadFromStream returns null at the end of the stream, or on bytes that are not MP3.
        for (var frame = Mp3Frame.LoadFromStream(mp3); frame != null; frame = Mp3Frame.LoadFromStream(mp3))
            samples += (double)frame.SampleCount / frame.SampleRate;
        return samples;
    }
}

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValviNex.Helpers;
using ValviNex.Services;
using Xunit;
using static ValviNex.Tests.AgentFixture;

namespace ValviNex.Tests;

/// <summary>
/// The agent's network and upkeep jobs: the LAN proxy, mirror and backup server failover,
/// monitoring and the agent update, the power schedule, the display mode and the player watchdog.
/// Timers with long periods are stood in for by calling the method the timer calls.
/// </summary>
[Collection("Agent")]
public class NetworkJobsTests(AgentFixture agent)
{
    private static string CloudUrl => $"http://127.0.0.1:{AgentFixture.CloudPort}/";
    private static async Task<JToken> Json(HttpResponseMessage response) => JToken.Parse(await response.Content.ReadAsStringAsync());
    /// <summary>
    /// Runs a private timer handler directly. The method must be a non-public instance method that
    /// takes (sender, args), so both are passed as null.
    /// </summary>
    private static void Call(object service, string method) => service.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(service, [null, null]);

    private static async Task Until(Func<bool> condition, int seconds = 10)
    {
        // Polls every 100 ms, so the default of 10 seconds gives 100 tries. The final assert
        // checks once more, so a condition met during the last delay still passes.
        for (var i = 0; i < seconds * 10 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    /// <summary>
    /// A log that does not exist yet counts as length 0, so reading from that offset starts at the
    /// top of a log created later.
    /// </summary>
    private static long Length(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;
    /// <summary>
    /// The agent writes one log per local day, named yyyy-MM-dd.log.
    /// </summary>
    private string AgentLog => Path.Combine(agent.DataDir, "logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log");

    /// <summary>A second cloud stand-in (backup or mirror) on its own copy of the cloud data.</summary>
    private Process StartCloud(string host, int port, out string dataDir)
    {
        // Each extra cloud gets its own copy of the cloud data, so its edits (such as the mirror's
        // health file) never reach the main cloud.
        dataDir = Directory.CreateTempSubdirectory("sample-cloud").FullName;
        foreach (var file in Directory.GetFiles(agent.CloudDataDir, "*", SearchOption.AllDirectories))
        {
            // Maps each file to the same relative path under the new directory.
            var copy = file.Replace(agent.CloudDataDir, dataDir);
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        // The cloud server's dll comes from the assembly metadata key CloudServerDll. Single
        // throws if that key is missing or repeated.
        var dll = typeof(AgentFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "CloudServerDll").Value;
        var process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", $"http://{host}:{port}", "--data", dataDir]) { RedirectStandardOutput = true })!;
        // Standard output is redirected and then drained into a handler that discards it, so the
        // child never blocks on a full pipe.
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        using var probe = new HttpClient();
        // Waits up to 300 × 100 ms = 30 s. Any HTTP answer counts as up; only a failed connection
        // retries. After 30 s the process is returned even if it never answered.
        for (var i = 0; i < 300; i++)
        {
            try { probe.GetAsync($"http://{host}:{port}/Api/v1/App/IsOnline").GetAwaiter().GetResult(); break; }
            catch (HttpRequestException) { Thread.Sleep(100); }
        }
        return process;
    }

    private static async Task<JArray> HubAgents(string cloudUrl)
    {
        using var client = new HttpClient();
        return JArray.Parse(await client.GetStringAsync(cloudUrl + "monitoring/agents"));
    }

    [Fact]
    public async Task LanProxyAnswersWithTheCloudAndRewritesPanelInstallerAndSettingJs()
    {
        var client = agent.Client();
        var health = await client.GetAsync("http://localhost:6245/Api/v1/telemetry/healthcheckout");
        Assert.Equal("Healthy", (string)(await Json(health))["status"]);
        // The proxy names the upstream it used in x-agent-proxy; here that is the main cloud.
        Assert.Equal(CloudUrl, health.Headers.GetValues("x-agent-proxy").Single());

        // The panel and installer infos point the LAN at this agent; setting.js points the panel
        // at this agent's cdn port.
        var installer = await Json(await client.GetAsync("http://localhost:6245/Api/v1/App/Agent"));
        Assert.Equal("http://localhost:6245/ValviNex/Installer/ValviNex-eb336c20.zip", (string)installer["ValviNexUrl"]);
        var panel = await Json(await client.GetAsync("http://localhost:6245/ValviNex/panel.ralrotec.live.json"));
        Assert.Equal("http://localhost:6245/ValviNex/Panel/panel.ralrotec.live-32eb8016.zip", (string)panel["url"]);
        var setting = await client.GetStringAsync("http://localhost:6241/setting.js");
        Assert.Contains("cdn: \"http://localhost:6260\"", setting);
    }

    [Fact]
    public async Task LanProxyKeepsTheAgentsOwnPathsAndSendsTheCdnRootToAgentHtml()
    {
        var client = agent.Client();
        // Installer/Info is answered by the agent itself, so it carries no proxy header.
        Assert.False((await client.GetAsync("http://localhost:6245/ValviNex/Installer/Info")).Headers.Contains("x-agent-proxy"));
        // On port 6251, IsOnline stays local while other api paths go to the cloud.
        Assert.True((await client.GetAsync("http://localhost:6251/Api/v1/telemetry/healthcheckout")).Headers.Contains("x-agent-proxy"));
        Assert.False((await client.GetAsync("http://localhost:6251/Api/v1/App/IsOnline")).Headers.Contains("x-agent-proxy"));

        var root = await client.GetAsync("http://localhost:6260/");
        Assert.Equal(HttpStatusCode.Redirect, root.StatusCode);
        Assert.Equal("/agent.html", root.Headers.Location!.OriginalString);
        var page = await client.GetAsync("http://localhost:6260/agent.html");
        Assert.Equal("text/html", page.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task LanProxyRelaysAWebSocketWithItsQuery()
    {
        var webSockets = agent.Factory.Server.CreateWebSocketClient();
        using var socket = await webSockets.ConnectAsync(new Uri("ws://localhost:6244/hubs/monitoring?apiKey=sample-lan&name=lan-player"), CancellationToken.None);
        // SignalR JSON handshake, ended by the 0x1E record separator. A reply of "{}" plus the
        // separator means the cloud hub accepted it.
        await socket.SendAsync(Encoding.UTF8.GetBytes("{\"protocol\":\"json\",\"version\":1}\u001e"), WebSocketMessageType.Text, true, CancellationToken.None);
        var buffer = new byte[1024];
        var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
        Assert.Equal("{}\u001e", Encoding.UTF8.GetString(buffer, 0, received.Count));
        // The apiKey and name from the socket's query must reach the hub unchanged for this match.
        bool Joined(JArray agents) => agents.Any(a => (string)a["apiKey"] == "sample-lan" && (string)a["name"] == "lan-player");
        // Allows the hub up to 20 × 100 ms = 2 s to list the player.
        for (var i = 0; i < 20 && !Joined(await HubAgents(CloudUrl)); i++) await Task.Delay(100);
        Assert.True(Joined(await HubAgents(CloudUrl)));
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }

    [Fact]
    public async Task MirrorTakesOverWhenTheMainHostFailsAndTheMainComesBackLater()
    {
        var app = agent.Service<AppStaticsService>();
        var cdnConfig = Path.Combine(agent.CloudDataDir, "api", "cdn-config.json");
        var original = File.ReadAllText(cdnConfig);
        using var mirror = StartCloud("127.0.0.2", AgentFixture.CloudPort, out var mirrorData);
        File.WriteAllText(Path.Combine(mirrorData, "api", "healthcheckout.json"), """{ "status": "Mirror" }""");
        var client = agent.Client();
        async Task<string> Health() => (string)(await Json(await client.GetAsync("http://localhost:6245/Api/v1/telemetry/healthcheckout")))["status"];
        try
        {
            // The cdn lists the api on a second host: its mirror.
            var config = JObject.Parse(original);
            ((JArray)config["data"]).Add(JObject.FromObject(new { Id = "sample-mirror", Type = "ralrotec_api", Path = $"http://127.0.0.2:{AgentFixture.CloudPort}/", Name = "ralrotec_api" }));
            File.WriteAllText(cdnConfig, config.ToString());
            await app.UpdateConfigsFromMainServerAsync();
            // Hosts are keyed by the cloud url without its trailing slash. The main host is index
            // 0 and the mirror index 1, which is why the log below says server 1.
            Assert.Equal(["127.0.0.1", "127.0.0.2"], Cdn.HighAvailabilityHostsDic[CloudUrl.TrimEnd('/')]);
            Assert.Equal("Healthy", await Health());

            var log = Length(AgentLog);
            agent.StopCloud();
            Assert.Equal("Mirror", await Health());
            Assert.Contains("Switched to server 1, 127.0.0.2", Since(AgentLog, log));
            agent.StartCloud();
            // With the main cloud back, traffic stays on the mirror until the revert time has
            // passed.
            Assert.Equal("Mirror", await Health());

            // Back to the main once the failover is older than the longest revert draw (60 min).
            var servers = (ConcurrentDictionary<string, ServerStatus>)typeof(HighAvailabilityClient).GetField("_activeServers", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(agent.Service<HighAvailabilityClient>())!;
            // 61 minutes back is just past the 60-minute longest revert draw.
            servers[CloudUrl.TrimEnd('/')].LastFailoverTime = DateTime.UtcNow.AddMinutes(-61);
            Assert.Equal("Healthy", await Health());
        }
        finally
        {
            // The cdn config is restored before the refresh at the end, so the mirror entry is
            // dropped from the host list.
            File.WriteAllText(cdnConfig, original);
            agent.StartCloud();
            await app.UpdateConfigsFromMainServerAsync();
            mirror.Kill(true);
            Directory.Delete(mirrorData, true);
        }
    }

    [Fact]
    public async Task BackupServerTakesOverAfterThreeFailedChecksAndGivesBack()
    {
        var app = agent.Service<AppStaticsService>();
        var backup = agent.Service<BackupServerService>();
        var backupPort = AgentFixture.FreePort();
        var backupUrl = $"http://127.0.0.1:{backupPort}/";
        using var backupCloud = StartCloud("127.0.0.1", backupPort, out var backupData);
        // A value of null means the key was absent; it is removed again in finally rather than set
        // to null.
        var saved = new[] { "backupServerUrl", "backupFrontEndUrl" }.ToDictionary(k => k, k => app.AppStates.GetValueOrDefault(k));
        var log = Length(AgentLog);
        try
        {
            app.AppStates["backupServerUrl"] = backupUrl;
            app.AppStates["backupFrontEndUrl"] = backupUrl + "panel/";
            backup.Initialize();
            agent.StopCloud();
            // Each poll adds one failed check. The wait also accepts BackupMode because the third
            // check switches modes, and the count may not hold at 3 after that.
            for (var check = 1; check <= 3; check++)
            {
                Call(backup, "pollingTimer_Elapsed");
                await Until(() => backup.OfflineCount == check || backup.BackupMode);
            }
            await Until(() => backup.BackupMode);
            Assert.Contains("SwitchServer: backup mode:True", Since(AgentLog, log));
            // The monitoring link now goes to the backup server.
            for (var i = 0; i < 100 && !(await HubAgents(backupUrl)).Any(a => (string)a["apiKey"] == "demo-key"); i++) await Task.Delay(100);
            Assert.Contains(await HubAgents(backupUrl), a => (string)a["apiKey"] == "demo-key");

            agent.StartCloud();
            // A single successful poll is enough to give the work back to the main cloud.
            Call(backup, "pollingTimer_Elapsed");
            await Until(() => !backup.BackupMode);
            Assert.Contains("SwitchServer: backup mode:False", Since(AgentLog, log));
            await Until(() => agent.Service<MonitoringClientService>().IsConnected());
        }
        finally
        {
            agent.StartCloud();
            // Polls only while still in backup mode, so a finished run does not trigger another
            // check.
            if (backup.BackupMode) Call(backup, "pollingTimer_Elapsed");
            await Until(() => !backup.BackupMode);
            foreach (var (key, value) in saved)
                if (value == null) app.AppStates.Remove(key); else app.AppStates[key] = value;
            backup.Initialize();
            backupCloud.Kill(true);
            Directory.Delete(backupData, true);
        }
    }

    [Fact]
    public async Task MonitoringJoinsTheHubAndPassesALiveCommandToTheStatusRoutesOnce()
    {
        var monitoring = agent.Service<MonitoringClientService>();
        await Until(monitoring.IsConnected);
        // Waits up to 15 s for the first metrics. lastMetrics arrives as a JSON string, parsed
        // below.
        for (var i = 0; i < 150 && !(await HubAgents(CloudUrl)).Any(a => (string)a["apiKey"] == "demo-key" && a["lastMetrics"]?.Type == JTokenType.String); i++) await Task.Delay(100);
        var self = (await HubAgents(CloudUrl)).Single(a => (string)a["apiKey"] == "demo-key");
        Assert.Equal(Environment.MachineName, (string)self["name"]);
        var metrics = JObject.Parse((string)self["lastMetrics"]);
        Assert.Equal(Environment.MachineName, (string)metrics["machineName"]);
        Assert.Equal(@"\\.\DISPLAY1", (string)metrics["displays"].Single()["deviceName"]);

        using var cloud = new HttpClient { BaseAddress = new Uri(CloudUrl) };
        var client = agent.Client();
        const string route = "/Api/v1/local/download/stat/", id = "sample-stat";
        await cloud.PostAsync($"monitoring/command?apiKey=demo-key&command=reload&data=now&id={id}", null);
        var answer = "";
        // Reads the status route until it carries the command id. The read after that must not
        // carry it, which proves the command is handed out once.
        for (var i = 0; i < 100 && !(answer = await client.GetStringAsync(route)).Contains(id); i++) await Task.Delay(100);
        Assert.Contains(id, answer);
        Assert.DoesNotContain(id, await client.GetStringAsync(route));
    }

    [Fact]
    public async Task UpdateBringsTheAgentPackageIntoSharedAgent()
    {
        var shared = agent.Service<SharedAssetsService>();
        var client = agent.Client();
        try
        {
            await shared.ClearSharedAgentUpdateAsync();
            // A missing package starts the update.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/ValviNex/Installer/ValviNex-eb336c20.zip")).StatusCode);
            var package = Path.Combine(shared.AgentPath, "ValviNex-eb336c20.zip");
            await Until(() => File.Exists(package) && File.Exists(Path.Combine(shared.AgentPath, "info.json")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(agent.CloudDataDir, "ValviNex", "Installer", "ValviNex-eb336c20.zip")),
                await client.GetByteArrayAsync("/ValviNex/Installer/ValviNex-eb336c20.zip"));
        }
        finally { await shared.ClearSharedAgentUpdateAsync(); }
    }

    [Fact]
    public async Task PowerScheduleFromTheCloudShutsDownOrHibernatesAtTheOffTime()
    {
        var power = agent.Service<AutoPowerService>();
        var schedule = Path.Combine(agent.CloudDataDir, "api", "autopower.json");
        var original = File.ReadAllText(schedule);
        var shutdownLog = Path.Combine(Environment.GetEnvironmentVariable("TMPDIR") ?? "/tmp", "shutdown.log");
        var formsLog = Path.Combine(agent.DataDir, "System.Windows.Forms.log");
        var kernel32Log = Path.Combine(agent.DataDir, "kernel32.log");
        async Task Fetch(string mode, DateTime? on, DateTime? off)
        {
            File.WriteAllText(schedule, JsonConvert.SerializeObject(new { On = on, Off = off, Mode = mode }));
            power.Initialize();
            // Waits until the service has taken both the mode and the exact off time written to
            // the file.
            await Until(() => power.AutoPowerConfig == mode && power.OffTime == off);
        }
        try
        {
            // An off time 5 s in the past makes the next check act at once.
            await Fetch("poweroff", null, DateTime.Now.AddSeconds(-5));
            var before = Length(shutdownLog);
            Call(power, "_checkPowerScheduleTimer_Elapsed");
            await Until(() => Since(shutdownLog, before).Contains("shutdown /s /t 5"));

            // Hibernating arms the wake timer for the on time first.
            var on = DateTime.Now.AddHours(1);
            await Fetch("hibernate", on, DateTime.Now.AddSeconds(-5));
            var (forms, kernel32) = (Length(formsLog), Length(kernel32Log));
            Call(power, "_checkPowerScheduleTimer_Elapsed");
            // The wake time is passed as a UTC file time, e.g. on.ToFileTimeUtc().
            Assert.Contains("SetWaitableTimer " + on.ToFileTimeUtc(), Since(kernel32Log, kernel32));
            Assert.Contains("SetSuspendState Hibernate False False", Since(formsLog, forms));

            // A machine that cannot hibernate (the stand-in cannot write its log) keeps its schedule.
            bool Running(string timer) => ((System.Timers.Timer)typeof(AutoPowerService).GetField(timer, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(power)!).Enabled;
            await Fetch("hibernate", on, DateTime.Now.AddSeconds(-5));
            await Until(() => Running("_updateTimesTimer"));
            File.Delete(formsLog);
            Directory.CreateDirectory(formsLog);
            Call(power, "_checkPowerScheduleTimer_Elapsed");
            // After a failed hibernate, both timers must still be enabled.
            Assert.True(Running("_updateTimesTimer") && Running("_checkPowerScheduleTimer"));
        }
        finally
        {
            if (Directory.Exists(formsLog)) Directory.Delete(formsLog);
            File.WriteAllText(schedule, original);
            power.Initialize();
            await Until(() => power.AutoPowerConfig == "off");
        }
    }

    [Fact]
    public async Task PowerScheduleInDisplayModeTurnsTheMonitorOffAtTheOffTimeAndOnAgain()
    {
        var power = agent.Service<AutoPowerService>();
        var display = agent.Service<DisplayService>();
        var schedule = Path.Combine(agent.CloudDataDir, "api", "autopower.json");
        var original = File.ReadAllText(schedule);
        var user32Log = Path.Combine(agent.DataDir, "user32.log");
        var before = Length(user32Log);
        try
        {
            var off = DateTime.Now.AddMinutes(-1);
            File.WriteAllText(schedule, JsonConvert.SerializeObject(new { On = DateTime.Now.AddHours(1), Off = off, Mode = "display" }));
            power.Initialize();
            await Until(() => power.AutoPowerConfig == "display" && power.OffTime == off);
            // Input just now is within the five-minute grace period; none for ten minutes is idle.
            Call(display, "OnPowerManagementTick");
            Assert.DoesNotContain("PostMessage 0xf170 2", Since(user32Log, before));
            AgentFixture.LastInput(TimeSpan.FromMinutes(10));
            Call(display, "OnPowerManagementTick");
            Assert.Contains("PostMessage 0xf170 2", Since(user32Log, before));
        }
        finally
        {
            AgentFixture.LastInput(TimeSpan.Zero);
            // Leaving display mode turns the monitor on again.
            File.WriteAllText(schedule, original);
            power.Initialize();
            await Until(() => power.AutoPowerConfig == "off");
        }
        // Checked after finally, because only the change back to mode "off" turns the monitor on.
        await Until(() => Since(user32Log, before).Contains("PostMessage 0xf170 -1"));
    }

    [Fact]
    public void ConfiguredDisplayModeIsAppliedThroughTheDisplayCalls()
    {
        var app = agent.Service<AppStaticsService>();
        var display = agent.Service<DisplayService>();
        var user32Log = Path.Combine(agent.DataDir, "user32.log");
        var original = app.AppStates.GetValueOrDefault("displayMode");
        var before = Length(user32Log);
        try
        {
            app.AppStates["displayMode"] = "duplicate";
            display.Reset();
            Assert.Contains("SetDisplayConfig 0x82", Since(user32Log, before));
        }
        finally
        {
            if (original == null) app.AppStates.Remove("displayMode"); else app.AppStates["displayMode"] = original;
            display.Reset();
        }
    }

    [Fact]
    public async Task WatchdogReopensAGonePlayerAndRestartsASilentOne()
    {
        var lockService = agent.Service<LockService>();
        var storage = agent.Service<LocalStorageService>();
        // The player's flag is the Windows path C:\ValviNex\Player\playing.flag; on Linux that
        // whole name is one file in the current directory.
        var playingFlag = Path.Combine(agent.DataDir, @"C:\ValviNex\Player\playing.flag");
        var client = agent.Client();
        try
        {
            await client.GetAsync("/Api/v1/OpenSignage");
            await Until(() => lockService.ProcessLocked);
            var launches = agent.PlayerLaunches();
            // Kills only players whose command line holds this run's DataDir. A process that exits
            // before /proc is read throws IOException and is skipped.
            foreach (var player in Process.GetProcessesByName("ValviNexPlayer").Where(p => { try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(agent.DataDir); } catch (IOException) { return false; } })) player.Kill();
            // The watchdog's relaunch raises the count by exactly one.
            await Until(() => agent.PlayerLaunches() == launches + 1);

            // A running player that has not checked in for two minutes is restarted.
            File.WriteAllText(playingFlag, "");
            // Three minutes since the last check-in is past the two-minute limit.
            typeof(LocalStorageService).GetField("_lastPlayerCheckingIn", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(storage, DateTime.Now.AddMinutes(-3));
            Call(storage, "_playerHealthCheckTimer_Elapsed");
            await Until(() => agent.PlayerLaunches() == launches + 2);
        }
        finally
        {
            File.Delete(playingFlag);
            await client.GetAsync("/Api/v1/Close");
            // Clears the lock flags that opening the player set, so later tests start unlocked.
            lockService.ProcessLocked = false;
            lockService.IgnoreLock = false;
        }
    }
}

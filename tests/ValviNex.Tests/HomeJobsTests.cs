using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using ValviNex.Helpers;
using ValviNex.Services;
using Xunit;

namespace ValviNex.Tests;

/// <summary>
/// The agent's configuration, lifecycle, status, layout-template, printer and Qanoon jobs
/// (HomeController, TestController). Exit, and a save that changes the server, end the process:
/// only what they leave behind is tested here.
/// </summary>
[Collection("Agent")]
public class HomeJobsTests(AgentFixture agent)
{
    private string CloudUrl => $"http://127.0.0.1:{AgentFixture.CloudPort}/";
    /// <summary>
    /// Read fresh each time, so asserts see what was saved rather than the agent's memory.
    /// </summary>
    private JObject ConfigOnDisk() => JObject.Parse(File.ReadAllText(Path.Combine(agent.DataDir, "config.json")));
    private static async Task<JToken> Json(HttpResponseMessage response) => JToken.Parse(await response.Content.ReadAsStringAsync());

    /// <summary>
    /// Tests that add keys remove them here and save, so the config file loses those keys again for
    /// later tests.
    /// </summary>
    private async Task RemoveConfigKeys(params string[] keys)
    {
        var app = agent.Service<AppStaticsService>();
        foreach (var key in keys) app.AppStates.Remove(key);
        await app.SaveAppStates();
    }

    [Fact]
    public async Task PutConfigsSavesLiveValues()
    {
        try
        {
            var response = await agent.Client().PutAsJsonAsync("/Api/v1/Configs/", new Dictionary<string, string> { ["sampleLive"] = "on" });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("on", agent.Service<AppStaticsService>().AppStates["sampleLive"]);
            Assert.Equal("on", (string)ConfigOnDisk()["sampleLive"]);
        }
        finally { await RemoveConfigKeys("sampleLive"); }
    }

    [Fact]
    public async Task PostConfigsWithTheSameServerSavesAndKeepsItsAddresses()
    {
        var cdn = agent.Service<AppStaticsService>().AppStates["cdn"];
        try
        {
            // The same cdn without its trailing "/" is no server change (else the agent would exit).
            var response = await agent.Client().PostAsJsonAsync("/Api/v1/Configs/", new Dictionary<string, string> { ["cdn"] = cdn.TrimEnd('/'), ["sampleSaved"] = "yes" });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var onDisk = ConfigOnDisk();
            Assert.Equal("yes", (string)onDisk["sampleSaved"]);
            // Sent without the "/", stored with it again.
            Assert.Equal(cdn, (string)onDisk["cdn"]);
            // serverUrl is kept because the server did not change.
            Assert.Equal(CloudUrl, (string)onDisk["serverUrl"]);
        }
        finally { await RemoveConfigKeys("sampleSaved"); }
    }

    [Fact]
    public async Task ServerChangeDropsTheOldAddressesUntilGetConfigsFetchesTheNewOnes()
    {
        // POST /Api/v1/Configs/ saves through ConfigUpdateService and then exits; the save is run here.
        var configUpdate = agent.Service<ConfigUpdateService>();
        var cdn = agent.Service<AppStaticsService>().AppStates["cdn"];
        var newCdn = cdn.Replace("127.0.0.1", "localhost");
        try
        {
            // The action passed is empty, so nothing ends the process here.
            var (saved, changed) = await configUpdate.SaveMainConfigAsync(new Dictionary<string, string> { ["cdn"] = newCdn.TrimEnd('/') }, () => { });
            Assert.True(saved && changed);
            var onDisk = ConfigOnDisk();
            Assert.Equal(newCdn, (string)onDisk["cdn"]);
            // A server change clears the fetched addresses, both on disk and in Cdn.Services.
            Assert.Null(onDisk["serverUrl"]);
            Assert.Null(onDisk["cdnResponse"]);
            Assert.Null(Cdn.Services);

            // Fetching again fills them from the new server, now named localhost.
            var configs = await Json(await agent.Client().GetAsync("/Api/v1/Configs"));
            Assert.Equal(CloudUrl.Replace("127.0.0.1", "localhost"), (string)configs["serverUrl"]);
            Assert.Equal(CloudUrl.Replace("127.0.0.1", "localhost"), Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecApi));
        }
        finally
        {
            await configUpdate.SaveMainConfigAsync(new Dictionary<string, string> { ["cdn"] = cdn }, () => { });
            await agent.Service<AppStaticsService>().UpdateConfigsFromMainServerAsync();
        }
    }

    [Fact]
    public async Task ElevatedJobsAreRefusedTheRunasVerbHere()
    {
        // .NET refuses the "runas" verb on Linux: AdminConfigs catches it and saves nothing,
        // Uninstall does not catch it and has only written its exit flag.
        var flag = Path.Combine(agent.DataDir, "gracefulexit.flag");
        try
        {
            var admin = await agent.Client().PostAsJsonAsync("/Api/v1/AdminConfigs/", new Dictionary<string, string> { ["screenSaverMode"] = "false" });
            // Refused, and screenSaverMode is still the "true" the fixture wrote.
            Assert.Equal(HttpStatusCode.BadRequest, admin.StatusCode);
            Assert.Equal("true", (string)ConfigOnDisk()["screenSaverMode"]);
            Assert.False(File.Exists(Path.Combine(agent.DataDir, "Service", "Helper", "SolteNoHelper.exe.log")));

            // The test server hands the app's exception to the client instead of a 500 response.
            await Assert.ThrowsAsync<System.ComponentModel.Win32Exception>(() => agent.Client().GetAsync("/Api/v1/Uninstall"));
            Assert.True(File.Exists(flag));
            Assert.False(File.Exists(Path.Combine(agent.DataDir, "uninstaller", "ValviNexUninstaller.exe.log")));
        }
        finally { File.Delete(flag); }
    }

    [Fact]
    public async Task StatusReportsDownloadsAndTheLiveCommandOnce()
    {
        var storage = agent.Service<LocalStorageService>();
        // One tracked download and one failed one. Only the first shows in allMediaCount, and its
        // 1234 comes back as totalPercent.
        storage.AddDownload("sample-a.mp4", 1234);
        storage.DownloadFailed("sample-b.mp4", 99);
        try
        {
            using var cloud = new HttpClient();
            // Resends until the cloud reports that at least one monitoring link got the command,
            // up to 50 × 200 ms = 10 s.
            for (var i = 0; i < 50; i++)
            {
                var sent = await Json(await cloud.PostAsync(CloudUrl + "monitoring/command?apiKey=demo-key&command=reload&data=d5&id=sample-cmd", null));
                if ((int)sent["sent"] > 0) break;
                await Task.Delay(200);
            }
            JToken status = null;
            // Polls up to 5 s until the command reaches the status reply.
            for (var i = 0; i < 50 && (string)status?["liveSignageCommandId"] != "sample-cmd"; i++)
            {
                await Task.Delay(100);
                status = await Json(await agent.Client().GetAsync("/Api/v1/status/"));
            }
            Assert.Equal(1, (int)status["allMediaCount"]);
            Assert.Equal(1234, (long)status["totalPercent"]);
            Assert.Equal(1, (int)status["downloadedFileCount"]);
            Assert.Equal("reload", (string)status["liveSignageCommand"]);
            Assert.Equal("d5", (string)status["liveSignageCommandData"]);
            // The id is gone from the next status, so a command is handed out once.
            var again = await Json(await agent.Client().GetAsync("/Api/v1/status/"));
            Assert.Null((string)again["liveSignageCommandId"]);
        }
        finally
        {
            storage.DownloadCompleted("sample-a.mp4");
            storage.DownloadCompleted("sample-b.mp4");
        }
    }

    [Fact]
    public async Task IsConnectedAndTheTelemetryReportTellTheMonitoringLink()
    {
        // The monitoring link connects in the background. Waits up to 10 s, then checks anyway.
        for (var i = 0; i < 50 && !agent.Service<MonitoringClientService>().IsConnected(); i++) await Task.Delay(200);
        var connected = await Json(await agent.Client().GetAsync("/Api/v1/IsConnected"));
        Assert.True((bool)connected["success"]);

        var telemetry = await Json(await agent.Client().GetAsync("/Api/v1/telemetry/healthcheckout"));
        Assert.Equal("demo-key", (string)telemetry["reportDic"]["apiKey"]);
        // Report values are strings, so the bool comes back as "True".
        Assert.Equal("True", (string)telemetry["reportDic"]["monitoringConnected"]);
        Assert.Equal("demo-key", (string)telemetry["appStates"]["apiKey"]);
    }

    [Fact]
    public async Task ServicesHealthcheckoutAsksEachCloudService()
    {
        var checks = (JArray)(await Json(await agent.Client().GetAsync("/Api/v1/Services/Telemetry/Healthcheckout")))["data"]["healthcheck"];
        // Assert.Equal on sequences checks order too.
        Assert.Equal(new[] { "report", "storage", "queue", "api", "monitor", "store" }, checks.Select(c => (string)c["key"]));
        Assert.All(checks, c =>
        {
            // Every cloud service resolves to the one cloud URL.
            Assert.Equal(CloudUrl, (string)c["value"]["path"]);
            Assert.Contains("Healthy", (string)c["value"]["health"]);
        });
    }

    [Fact]
    public void EachAppletIsBoundOnAnAddressOfItsOwn()
    {
        // Program.Applets is static, so the finally clears it; otherwise later host builds would
        // get these addresses too. The host is only built, not started, so no port is bound.
        Program.Applets["sample-a"] = new() { ["port"] = "7101", ["portSsl"] = "7102" };
        Program.Applets["sample-b"] = new() { ["port"] = "7103", ["portSsl"] = "7104" };
        try
        {
            using var host = Program.CreateHostBuilder([]).Build();
            // The server URLs setting is one string of addresses joined by ";".
            var urls = host.Services.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()[Microsoft.AspNetCore.Hosting.WebHostDefaults.ServerUrlsKey].Split(';');
            Assert.Contains("http://127.0.0.1:7101", urls);
            Assert.Contains("http://127.0.0.1:7103", urls);
        }
        finally { Program.Applets.Clear(); }
    }

    [Fact]
    public async Task IsApiKeyValidTellsValidInvalidAndUnknownKeys()
    {
        async Task<string> Status(string key) => (string)(await Json(await agent.Client().GetAsync("/Aml/s6/HlAnzFtiMtgxt/" + key)))["status"];
        Assert.Equal("true", await Status("demo-key"));
        Assert.Equal("ApiKeyNotValid", await Status("expired-key"));
        Assert.Equal("ApiKeyNotFound", await Status("sample-unknown"));
    }

    [Fact]
    public async Task LayoutTemplatePointsServiceConfigAtTheAgentUntilRemoved()
    {
        var eliv = Path.Combine(agent.DataDir, "sample.eliv");
        // The .eliv file is a zip holding data.json.
        using (var zip = System.IO.Compression.ZipFile.Open(eliv, System.IO.Compression.ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("data.json").Open()))
            writer.Write("""{"Layout":{"Name":"offline"},"Version":"1"}""");
        var client = agent.Client();
        async Task<string> ServicePath(string type) => (string)(await Json(await client.GetAsync("/Api/v1/Service/Config/1")))["services"].First(s => (string)s["type"] == type)["path"];
        try
        {
            // A path to a .zip, which is never written, is refused.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/Api/v1/AddLayoutTemplate?path=" + Path.ChangeExtension(eliv, ".zip"))).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Api/v1/AddLayoutTemplate?path=" + eliv)).StatusCode);
            Assert.Equal("true", (string)(await Json(await client.GetAsync("/Api/v1/HasLayoutTemplate")))["success"]);
            // While the template is loaded, storage and api answer the agent's address.
            Assert.Equal("http://127.0.0.1:5005", await ServicePath("ralrotec_storage"));
            Assert.Equal("http://127.0.0.1:5005", await ServicePath("ralrotec_api"));
            Assert.Equal("http://localhost:6241/", await ServicePath("ralrotec_panel"));
        }
        finally { await client.GetAsync("/Api/v1/RemoveLayoutTemplate"); File.Delete(eliv); }
        // Checked after the finally removed the template.
        Assert.Equal("false", (string)(await Json(await client.GetAsync("/Api/v1/HasLayoutTemplate")))["success"]);
        // A data file that holds only null is no layout.
        using (var zip = System.IO.Compression.ZipFile.Open(eliv, System.IO.Compression.ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("data.json").Open()))
            writer.Write("null");
        try
        {
            // A null layout is still accepted with 200, but it counts as none.
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Api/v1/AddLayoutTemplate?path=" + eliv)).StatusCode);
            Assert.Equal("false", (string)(await Json(await client.GetAsync("/Api/v1/HasLayoutTemplate")))["success"]);
        }
        finally { await client.GetAsync("/Api/v1/RemoveLayoutTemplate"); File.Delete(eliv); }
        Assert.Equal("http://localhost:6243/", await ServicePath("ralrotec_storage"));
    }

    [Fact]
    public async Task RemoteConfigsAnswersTheQueueDepartment()
    {
        // QueueService loads its department in the background. Waits up to 10 s.
        for (var i = 0; i < 100 && agent.Service<QueueService>().DefaultDepartment == null; i++) await Task.Delay(100);
        var data = (await Json(await agent.Client().GetAsync("/Api/v1/Remote/Configs")))["data"];
        Assert.Equal("5b2e8f10-7c3a-4d6e-9f21-0a1b2c3d4e01", (string)data["department"]["id"]);
    }

    [Fact]
    public async Task OpenAndCloseSignageStartAndEndThePlayerAndCloseCanOpenItsSettings()
    {
        var lockService = agent.Service<LockService>();
        var playerLog = Path.Combine(agent.DataDir, "Player", "ValviNexPlayer.log");
        // Matched by process name, so any ValviNexPlayer on the machine counts.
        static bool PlayerRunning() => System.Diagnostics.Process.GetProcessesByName("ValviNexPlayer").Length > 0;
        // Each launch appends a line, so the last one holds the latest arguments.
        string LastLaunch() => File.Exists(playerLog) ? File.ReadLines(playerLog).Last() : "";
        var client = agent.Client();
        try
        {
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Api/v1/OpenSignage")).StatusCode);
            // Polls up to 5 s for a launch with the panel URL.
            for (var i = 0; i < 50 && !LastLaunch().EndsWith("panel/"); i++) await Task.Delay(100);
            Assert.EndsWith("--url " + CloudUrl + "panel/", LastLaunch());
            Assert.True(PlayerRunning());

            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Api/v1/Close?lockscreen=true")).StatusCode);
            for (var i = 0; i < 20 && PlayerRunning(); i++) await Task.Delay(100);
            Assert.False(PlayerRunning());

            // The settings flag makes the lock's next tick open the player on its settings page.
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Api/v1/Close?goToAgentSetting=true")).StatusCode);
            for (var i = 0; i < 50 && !LastLaunch().EndsWith("--agent-setting"); i++) await Task.Delay(100);
            Assert.EndsWith("--agent-setting", LastLaunch());
            // The flag file is gone once the lock has used it.
            Assert.False(File.Exists(Path.Combine(agent.DataDir, "gotoagentsetting.flag")));
        }
        finally
        {
            // Closes signage and resets the lock state, so the lock does not reopen the player
            // during later tests.
            await client.GetAsync("/Api/v1/Close");
            lockService.ProcessLocked = false;
            lockService.IgnoreLock = false;
        }
        for (var i = 0; i < 20 && PlayerRunning(); i++) await Task.Delay(100);
        Assert.False(PlayerRunning());
    }

    [Fact]
    public async Task ScreenSaverFromTheConfigAtStartOpensThePlayerOnceTheMachineIsIdle()
    {
        var lockService = agent.Service<LockService>();
        var launches = agent.PlayerLaunches();
        // The agent's start applied the config (later tests that run a command apply it again).
        var log = string.Concat(Directory.GetFiles(Path.Combine(agent.DataDir, "logs")).Order().Select(f => AgentFixture.Since(f, 0)));
        // The watching line must exist and come before "agent started and running". If that line
        // is missing, IndexOf gives -1 and the range is empty.
        Assert.InRange(log.IndexOf("screen saver watching: idle timeout 3600s"), 0, log.IndexOf("agent started and running"));
        try
        {
            // The config asks for an hour idle; the check runs every 5 s.
            AgentFixture.LastInput(TimeSpan.FromMinutes(59));
            // 59 minutes is under the hour. 6 s covers at least one 5 s check, and no launch may
            // follow.
            await Task.Delay(6000);
            Assert.Equal(launches, agent.PlayerLaunches());
            // 61 minutes is over the hour, so exactly one launch must follow within 10 s.
            AgentFixture.LastInput(TimeSpan.FromMinutes(61));
            for (var i = 0; i < 100 && agent.PlayerLaunches() == launches; i++) await Task.Delay(100);
            Assert.Equal(launches + 1, agent.PlayerLaunches());
        }
        finally
        {
            // Fresh input keeps the screen saver quiet for later tests.
            AgentFixture.LastInput(TimeSpan.Zero);
            await agent.Client().GetAsync("/Api/v1/Close");
            lockService.ProcessLocked = false;
            lockService.IgnoreLock = false;
        }
    }

    [Fact]
    public async Task ClearCacheEmptiesTheLivePanelCache()
    {
        var page = Path.Combine(agent.DataDir, "UserData", "RalrotecLivePanel", "sample.html");
        Directory.CreateDirectory(Path.GetDirectoryName(page));
        File.WriteAllText(page, "cached");
        Assert.Equal(HttpStatusCode.OK, (await agent.Client().GetAsync("/Api/v1/ClearCache")).StatusCode);
        // Clearing may finish after the response; polls up to 3 s.
        for (var i = 0; i < 30 && File.Exists(page); i++) await Task.Delay(100);
        Assert.False(File.Exists(page));
    }

    [Fact]
    public async Task CommandRunStartsTheProgramWithItsArgumentAndClosesSignage()
    {
        var dir = Directory.CreateTempSubdirectory("sample-run").FullName;
        var program = Path.Combine(dir, "sampleprog.sh");
        // The script writes all its arguments, joined by spaces, to "ran".
        File.WriteAllText(program, $"#!/bin/sh\necho \"$*\" > {dir}/ran\n");
        // Owner-executable, or it could not be started directly.
        File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var lockService = agent.Service<LockService>();
        try
        {
            // Without this agent's API key nothing is started.
            Assert.Equal(HttpStatusCode.Unauthorized, (await agent.Client().GetAsync($"/Api/v1/Command/Run?path={program}&argument=hello")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await agent.Client().GetAsync($"/Api/v1/Command/Run?path={program}&argument=hello&apiKey=other-key")).StatusCode);
            // Gives a started program time to write its file, so the absence below means neither
            // refused request ran it.
            await Task.Delay(1000);
            Assert.False(File.Exists(Path.Combine(dir, "ran")));

            var response = await agent.Client().GetAsync($"/Api/v1/Command/Run?path={program}&argument=hello&apiKey=demo-key");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            for (var i = 0; i < 30 && !File.Exists(Path.Combine(dir, "ran")); i++) await Task.Delay(100);
            Assert.Equal("hello", File.ReadAllText(Path.Combine(dir, "ran")).Trim());
            // Running a command sets IgnoreLock; the finally clears it.
            Assert.True(lockService.IgnoreLock);

            var missing = await agent.Client().GetAsync($"/Api/v1/Command/Run?path={dir}/missing.sh&apiKey=demo-key");
            // A path with no file behind it is refused.
            Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        }
        finally
        {
            lockService.IgnoreLock = false;
            agent.Service<ScreenSaverService>().Init(false);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task PrintersAnswerWhereNoneCanBeListed()
    {
        // System.Drawing's printing is refused on Linux and the code catches it: an empty list.
        var printers = await agent.Client().GetAsync("/Api/v1/Printers");
        // The body must be exactly an empty JSON array.
        Assert.Equal("[]", await printers.Content.ReadAsStringAsync());
        Assert.True((await agent.Client().GetAsync("/Api/v1/DefaultPrinter")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task QanoonTestEndpointsAnswerShapedReplies()
    {
        var client = agent.Client();
        var settings = await Json(await client.GetAsync("/Api/v1/Test/Qanoon/settings"));
        Assert.Equal(3, settings["data"]["bankAccounts"].Count());
        Assert.True((bool)(await Json(await client.PostAsync("/Api/v1/Test/Qanoon/sell", null)))["success"]);

        var prescription = (await Json(await client.GetAsync("/Api/v1/Test/Qanoon/prescription/4711")))["data"];
        Assert.Equal(4711UL, (ulong)prescription["number"]);
        // With cash 100, insurer 20 and discount 30, mablagh_takhfif_naghdi must be 80 and
        // mablagh_benefit_bimeh 50.
        decimal cash = (decimal)prescription["noe_naghdi"], insurer = (decimal)prescription["megdare_takhfif_naghdi"], discount = (decimal)prescription["takhfife_bimeh"];
        Assert.Equal(cash - insurer, (decimal)prescription["mablagh_takhfif_naghdi"]);
        Assert.Equal(cash - discount - insurer, (decimal)prescription["mablagh_benefit_bimeh"]);
    }
}

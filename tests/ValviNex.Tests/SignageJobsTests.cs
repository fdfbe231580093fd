using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using ValviNex.Services;
using Xunit;

namespace ValviNex.Tests;

[Collection("Agent")]
public class SignageJobsTests(AgentFixture agent)
{
    /// <summary>
    /// The cloud accepts this key and rejects "expired-key".
    /// </summary>
    private const string Key = "demo-key";
    /// <summary>
    /// The panel package the cloud offers under ValviNex/Panel; every panel test waits for the
    /// agent to install this exact file.
    /// </summary>
    private const string PanelZip = "panel.ralrotec.live-32eb8016.zip";

    [Fact]
    public async Task PlayerContentComesFromTheOfflineLayoutTemplate()
    {
        var logo = File.ReadAllBytes(Path.Combine(agent.CloudDataDir, "storage", "1233613c-sample.png"));
        // An .eliv file is a zip holding data.json and its resources under res/.
        var eliv = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".eliv");
        using (var zip = ZipFile.Open(eliv, ZipArchiveMode.Create))
        {
            using (var data = new StreamWriter(zip.CreateEntry("data.json").Open()))
                data.Write("""{"Layout":{"Name":"Lobby","Plan":"p"},"InfoItems":[{"Id":"11111111-0000-0000-0000-000000000001","Name":"Logo","InfoItemElements":[{"Data":"logo.png","Order":1}]}]}""");
            using (var res = zip.CreateEntry("res/logo.png").Open()) res.Write(logo);
        }
        var client = agent.Client();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Api/v1/AddLayoutTemplate?path=" + Uri.EscapeDataString(eliv))).StatusCode);
        try
        {
            // The first entry of the resolved schedule holds the id of the offline layout.
            var layoutId = (string)JObject.Parse(await client.GetStringAsync($"/Api/v1/Signage/{Key}"))["resolvedSchedule"][0]["value"];
            Assert.Equal("Lobby", (string)JObject.Parse(await client.GetStringAsync($"/Api/v1/Signage/{Key}/{layoutId}"))["name"]);
            var item = JObject.Parse(await client.GetStringAsync($"/Api/v1/Signage/{Key}/11111111-0000-0000-0000-000000000001/InfoItem"));
            Assert.Equal("logo.png", (string)item["infoItemElements"][0]["data"]);
            // Template resources are served from the plain Resource route under the same key.
            Assert.Equal(logo, await client.GetByteArrayAsync($"/Api/v1/Resource/Signage/{Key}/logo.png"));
        }
        finally
        {
            // Removing the template again stops other tests from seeing the offline layout.
            await client.GetAsync("/Api/v1/RemoveLayoutTemplate");
            File.Delete(eliv);
        }
    }

    [Fact]
    public async Task SignageCallsPassThroughToTheCloud()
    {
        var client = agent.Client();
        Assert.Equal("true", await client.GetStringAsync($"/Api/v1/Signage/IsKeyValid/{Key}"));
        var invalid = await client.GetAsync("/Api/v1/Signage/IsKeyValid/expired-key");
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
        Assert.Equal("ApiKeyNotValid", await invalid.Content.ReadAsStringAsync());
        const string feed = "http://news.example/rss?cat=1&lang=fa";
        // The cloud echoes the query it received; escaping keeps the feed URL's own ? and & inside
        // the single feedUrl parameter.
        Assert.Equal(feed, (string)JObject.Parse(await client.GetStringAsync($"/Api/v1/Signage/{Key}/Feed?feedUrl=" + Uri.EscapeDataString(feed)))["query"]["feedUrl"]);

        var sms = await client.PostAsync($"/Api/v1/Signage/{Key}/Sms", new StringContent("""{"Recipient":"0912","Body":"hi"}""", Encoding.UTF8, "application/json"));
        Assert.Equal("0912", (string)JObject.Parse(await sms.Content.ReadAsStringAsync())["body"]["Recipient"]);
        var record = await client.PostAsync($"/Api/v1/Signage/{Key}/Record", new StringContent("""{"InfoItemId":"11111111-0000-0000-0000-000000000001","Record":"visit"}""", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, record.StatusCode);
        // The record must reach the cloud, which appends each one as the last line of
        // record.jsonl.
        Assert.Equal("visit", (string)JObject.Parse(File.ReadLines(Path.Combine(agent.CloudDataDir, "records", "record.jsonl")).Last())["body"]["Record"]);
    }

    [Fact]
    public async Task ResourceIsResumedCheckedAndThenServedFromStorage()
    {
        const string name = "1233613c-sample.png";
        var url = $"/Api/v1/local/Resource/Signage/{Key}/{name}";
        var served = Path.Combine(agent.CloudDataDir, "storage", name);
        var stored = Path.Combine(agent.DataDir, "UserData", "Storage", name);
        var bytes = File.ReadAllBytes(served);
        var client = agent.Client();

        // A cut download is resumed on the first try (a failed try waits 7 s before the next).
        File.WriteAllBytes(stored + ".tmp", bytes[..2000]);
        var watch = Stopwatch.StartNew();
        Assert.Equal(bytes, await client.GetByteArrayAsync(url));
        // Finishing within 7 s shows the first try resumed the cut file, with no failed try and
        // wait in between.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(7));
        Assert.Equal(bytes, File.ReadAllBytes(stored));

        // A stored file whose CRC does not match its name is fetched again.
        File.WriteAllBytes(stored, new byte[bytes.Length]);
        Assert.Equal(bytes, await client.GetByteArrayAsync(url));

        // With the cloud copy gone, the file can only come from the agent's checked storage.
        File.Delete(served);
        try
        {
            Assert.Equal(bytes, await client.GetByteArrayAsync(url));
        }
        finally
        {
            // Puts the cloud file back for other tests that read it.
            File.WriteAllBytes(served, bytes);
        }
    }

    [Fact]
    public async Task CorruptResourceIsRefusedWhileDownloadStatCountsItsSize()
    {
        const string name = "deadbeef-corrupt.txt";
        var client = agent.Client();
        // Not awaited, so the download stat can be read while the download is still running.
        var download = client.GetAsync($"/Api/v1/local/Resource/Signage/{Key}/{name}");
        JObject stat = null;
        // Polls for up to 5 s until the stat has counted some bytes.
        for (var i = 0; i < 50 && (stat == null || (long)stat["totalDownloadedSize"] == 0); i++)
        {
            await Task.Delay(100);
            stat = JObject.Parse(await client.GetStringAsync("/Api/v1/local/download/stat/"));
        }
        Assert.Equal(1, (int)stat["downloadingCount"]);
        // The whole file's size is counted even though the file is then refused.
        Assert.Equal(new FileInfo(Path.Combine(agent.CloudDataDir, "storage", name)).Length, (long)stat["totalDownloadedSize"]);
        Assert.Equal(HttpStatusCode.InternalServerError, (await download).StatusCode);
        // Clears this download's entry and the stored file so that later stats and requests start
        // fresh.
        agent.Service<LocalStorageService>().DownloadCompleted(name);
        File.Delete(Path.Combine(agent.DataDir, "UserData", "Storage", name));
    }

    [Fact]
    public async Task LocalInfoRoutesAnswer()
    {
        var client = agent.Client();
        Assert.NotEmpty(JObject.Parse(await client.GetStringAsync("/Api/v1/local/screens/"))["displaysConfig"]);
    }

    [Fact]
    public async Task LivePanelPagesAreServedFromTheCacheWhenTheServerFails()
    {
        var page = Path.Combine(agent.CloudDataDir, "panel", "setting.js");
        var text = File.ReadAllText(page);
        var client = agent.Client();
        client.Timeout = TimeSpan.FromSeconds(10); // a page left marked as downloading holds every later request
        Assert.Equal(text, await client.GetStringAsync("/setting.js"));
        // With the page gone from the server, only the agent's cache can answer.
        File.Delete(page);
        try
        {
            var cached = await client.GetAsync("/setting.js");
            Assert.Equal("text/javascript", cached.Content.Headers.ContentType.MediaType);
            Assert.Equal(text, await cached.Content.ReadAsStringAsync());
        }
        finally
        {
            File.WriteAllText(page, text);
        }
    }

    [Fact]
    public async Task PanelUpdateOnStartIsActiveAndShared()
    {
        var panel = Path.Combine(agent.DataDir, "SignagePanel");
        // Waits up to 10 s for the update at start to record the package in info.json.
        for (var i = 0; i < 100 && !File.ReadAllText(Path.Combine(panel, "info.json")).Contains(PanelZip); i++) await Task.Delay(100);
        using var zip = ZipFile.OpenRead(Path.Combine(agent.CloudDataDir, "ValviNex", "Panel", PanelZip));
        using var index = new StreamReader(zip.GetEntry("panel.ralrotec.live/index.html").Open());
        Assert.Equal(await index.ReadToEndAsync(), File.ReadAllText(Path.Combine(panel, "Active", "index.html")));
        // The Shared/panel copy must be byte-for-byte the server's package, since it is served on
        // the LAN.
        Assert.Equal(File.ReadAllBytes(Path.Combine(agent.CloudDataDir, "ValviNex", "Panel", PanelZip)), File.ReadAllBytes(Path.Combine(agent.DataDir, "Shared", "panel", PanelZip)));
        Assert.Contains(PanelZip, File.ReadAllText(Path.Combine(agent.DataDir, "Shared", "panel", "info.json")));
    }

    [Fact]
    public async Task PanelUpdateInstallsOverACorruptInfoFileAndOnAFirstRun()
    {
        var service = agent.Service<SignagePanelUpdateService>();
        var panel = Path.Combine(agent.DataDir, "SignagePanel");
        var info = Path.Combine(panel, "info.json");
        // The agent may be writing info.json; a read that meets its lock is tried again.
        string Info() { try { return File.ReadAllText(info); } catch (IOException) { return ""; } }
        async Task Installed()
        {
            // Waits up to 20 s until no check or update is running and both info.json and the
            // active index.html name the package.
            for (var i = 0; i < 200 && (service.CheckingUpdate || Program.UpdateInProgress || !(Info().Contains(PanelZip) && File.Exists(Path.Combine(panel, "Active", "index.html")))); i++) await Task.Delay(100);
            Assert.Contains(PanelZip, File.ReadAllText(info));
            Assert.True(File.Exists(Path.Combine(panel, "Active", "index.html")));
        }
        await Installed();
        // Truncated JSON that the service must survive by installing again.
        File.WriteAllText(info, "{\"fileName\":");
        service.Initialize();
        await Installed();
        // The first run: no SignagePanel folder yet.
        Directory.Delete(panel, true);
        service.Initialize();
        await Installed();
    }

    [Fact]
    public async Task ArchivedPanelPackageIsActivatedBeforeTheUpdateEnds()
    {
        var service = agent.Service<SignagePanelUpdateService>();
        var flags = System.Reflection.BindingFlags.NonPublic;
        // Both private members are read by name, so renaming either field breaks this test.
        var panelInfo = (Dictionary<string, string>)typeof(SignagePanelUpdateService).GetField("_panelInfoDic", flags | System.Reflection.BindingFlags.Instance).GetValue(service);
        var infoFileLock = (SemaphoreSlim)typeof(SignagePanelUpdateService).GetField("InfoFileLock", flags | System.Reflection.BindingFlags.Static).GetValue(null);
        for (var i = 0; i < 200 && (service.CheckingUpdate || Program.UpdateInProgress || panelInfo["fileName"] != PanelZip); i++) await Task.Delay(100);
        // A package in Archive, with fileName cleared, has to be activated from the archive.
        File.Copy(Path.Combine(agent.CloudDataDir, "ValviNex", "Panel", PanelZip), Path.Combine(agent.DataDir, "SignagePanel", "Archive", PanelZip), true);
        panelInfo["fileName"] = "";
        // The activation's info file write waits while the test holds its lock; the update must wait for it.
        await infoFileLock.WaitAsync();
        Task check;
        try
        {
            check = service.UpdateCheck();
            for (var i = 0; i < 100 && panelInfo["fileName"] != PanelZip; i++) await Task.Delay(100);
            // After activation starts, the check must still be blocked on the info file write that
            // the held lock delays.
            await Task.Delay(300);
            Assert.False(check.IsCompleted);
        }
        finally { infoFileLock.Release(); }
        await check;
        // Activation consumes the archived package.
        Assert.False(File.Exists(Path.Combine(agent.DataDir, "SignagePanel", "Archive", PanelZip)));
        Assert.Contains(PanelZip, File.ReadAllText(Path.Combine(agent.DataDir, "SignagePanel", "info.json")));
    }

    [Fact]
    public async Task LanCdnServesThePanelAndInstallerFromThisAgent()
    {
        var client = agent.Client();
        var config = JObject.Parse(await client.GetStringAsync("/Api/v1/Agent/Config"));
        // The LAN storage entry points to this agent on port 6243.
        Assert.Equal("http://localhost:6243/", (string)config["data"].Single(s => (string)s["type"] == "ralrotec_storage")["path"]);

        // A panel archive missing from Shared/panel (here: a bad one in the archive) is fetched again and checked.
        var archived = Path.Combine(agent.DataDir, "SignagePanel", "Archive", PanelZip);
        // 100 zero bytes stand for a bad package that must fail the check and be fetched again.
        File.WriteAllBytes(archived, new byte[100]);
        File.Delete(Path.Combine(agent.DataDir, "Shared", "panel", PanelZip));
        var server = File.ReadAllBytes(Path.Combine(agent.CloudDataDir, "ValviNex", "Panel", PanelZip));
        Assert.Equal(server, await Fetch(client, "/ValviNex/Panel/" + PanelZip));
        // The Info URL carries no port.
        Assert.Equal($"http://localhost/ValviNex/Panel/{PanelZip}", (string)JObject.Parse(await client.GetStringAsync("/ValviNex/Panel/Info"))["url"]);

        Assert.Equal("http://localhost/ValviNex/Installer/ValviNex-eb336c20.zip", (string)JObject.Parse(await client.GetStringAsync("/ValviNex/Installer/Info"))["ValviNexUrl"]);
    }

    /// <summary>A shared file: the first request of a missing one answers 404 and has the agent fetch it.</summary>
    private static async Task<byte[]> Fetch(HttpClient client, string path)
    {
        for (var i = 0; ; i++)
        {
            var response = await client.GetAsync(path);
            // After 51 tries, the body of the last response is returned anyway, so the caller's
            // assert fails instead of the loop running on.
            if (response.IsSuccessStatusCode || i == 50) return await response.Content.ReadAsByteArrayAsync();
            await Task.Delay(100);
        }
    }
}

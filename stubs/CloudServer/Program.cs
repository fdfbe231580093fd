// Stand-in for the cloud server that the ValviNex agent talks to: the api (serverUrl), its cdn
// config, storage (storageServer), the front-end panel (frontEndUrl), the queue service
// ("torlavan"), report/store health checks and the monitoring hub (monitorServer). It serves only
// the routes the agent calls, from files in a data folder (--data <path>; default data/ beside the
// binary). In a served JSON file "{server}" becomes this server's address as the request named it.
// To make the cloud fail, stop it; a second instance on another port or host is a backup or mirror.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = null);
var app = builder.Build();
var dataDir = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
var contentTypes = new FileExtensionContentTypeProvider();
var recordLock = new SemaphoreSlim(1, 1);

// A file of the data folder: JSON as text with {server} filled in, anything else with Range support.
IResult Serve(HttpRequest request, params string[] parts)
{
    var path = Path.GetFullPath(Path.Combine([dataDir, .. parts]));
    if (!path.StartsWith(dataDir + Path.DirectorySeparatorChar) || !File.Exists(path)) return Results.NotFound();
    if (path.EndsWith(".json"))
        return Results.Text(File.ReadAllText(path).Replace("{server}", $"{request.Scheme}://{request.Host}"), "application/json");
    if (!contentTypes.TryGetContentType(path, out var contentType)) contentType = "application/octet-stream";
    return Results.File(path, contentType, enableRangeProcessing: true);
}

// Pass-throughs whose real server fetches outside content answer with what reached them.
object Echo(HttpRequest request, string apiKey) =>
    new { apiKey, path = request.Path.Value, query = request.Query.ToDictionary(q => q.Key, q => q.Value.ToString()) };

// Pass-throughs that send a message or report record it in <data>/records/<kind>.jsonl and echo it.
async Task<IResult> Record(HttpRequest request, string apiKey, string kind)
{
    var entry = new JsonObject { ["apiKey"] = apiKey, ["body"] = await JsonNode.ParseAsync(request.Body) };
    await recordLock.WaitAsync();
    try
    {
        Directory.CreateDirectory(Path.Combine(dataDir, "records"));
        await File.AppendAllTextAsync(Path.Combine(dataDir, "records", kind + ".jsonl"), entry.ToJsonString() + "\n");
    }
    finally { recordLock.Release(); }
    return Results.Ok(entry);
}

JsonNode ReadJson(params string[] parts) => JsonNode.Parse(File.ReadAllText(Path.Combine([dataDir, .. parts])))!;

// api (serverUrl)
app.MapGet("/Api/v1/Agent/Config/", (HttpRequest r) => Serve(r, "api", "agent-config.json"));
app.MapGet("/cdn/Api/v1/Agent/Config/", (HttpRequest r, HttpResponse response) =>
{
    response.Headers["x-server-date"] = DateTime.UtcNow.ToString("o");
    return Serve(r, "api", "cdn-config.json");
});
app.MapGet("/Api/v1/App/IsOnline", () => Results.Ok());
app.MapGet("/Api/v1/telemetry/healthcheckout", (HttpRequest r) => Serve(r, "api", "healthcheckout.json"));
app.MapGet("/Api/v1/Signage/IsKeyValid/{apiKey}", (string apiKey) => ReadJson("api", "apikeys.json")[apiKey] switch
{
    null => Results.Text("ApiKeyNotFound", statusCode: 400),
    var valid when (bool)valid! => Results.Ok(true),
    _ => Results.Text("ApiKeyNotValid", statusCode: 400),
});
app.MapGet("/Api/v1/Signage/{apiKey}/AutoPower/Schedule", (HttpRequest r) => Serve(r, "api", "autopower.json"));
app.MapPost("/Api/v1/Signage/{apiKey}/Record", (HttpRequest r, string apiKey) => Record(r, apiKey, "record"));
app.MapPost("/Api/v1/Signage/{apiKey}/Sms", (HttpRequest r, string apiKey) => Record(r, apiKey, "sms"));
app.MapPost("/Api/v1/Signage/{apiKey}/Email", (HttpRequest r, string apiKey) => Record(r, apiKey, "email"));
app.MapPost("/Api/v1/Signage/{apiKey}/KioskReport/", (HttpRequest r, string apiKey) => Record(r, apiKey, "kioskreport"));
app.MapGet("/Api/v1/Signage/{apiKey}/Feed", (HttpRequest r, string apiKey) => Echo(r, apiKey));
app.MapGet("/Api/v1/Signage/{apiKey}/Relay", (HttpRequest r, string apiKey) => Echo(r, apiKey));
app.MapGet("/Api/v1/Signage/{apiKey}/Relay/File", (HttpRequest r, string apiKey) => Echo(r, apiKey));
app.MapGet("/Api/v1/Signage/{apiKey}/Weather/{location}", (HttpRequest r, string apiKey) => Echo(r, apiKey));
// panel package info and archive, agent installer info and package
app.MapGet("/ValviNex/{**path}", (HttpRequest r, string path) => Serve(r, "ValviNex", path));
app.MapGet("/Api/v1/App/Agent", (HttpRequest r) => Serve(r, "api", "agent-installer.json"));

// storage (storageServer): the resource's CRC32 is the 8 hex digits before the first "-" of its name
app.MapGet("/Api/v1/Resource/Signage/{apiKey}/{filename}", (HttpRequest r, string filename) => Serve(r, "storage", filename));

// front-end panel (frontEndUrl)
app.MapGet("/panel/{**path}", (HttpRequest r, string? path) => Serve(r, "panel", string.IsNullOrEmpty(path) ? "index.html" : path));

// queue service ("torlavan"), in the payload envelope QueueService reads
app.MapGet("/Api/v1/Department/{apiKey}/{id}", (HttpRequest r) => Serve(r, "queue", "department.json"));
app.MapGet("/Api/v1/Department/{apiKey}/{id}/Branch/{branchId}", (HttpRequest r) => Serve(r, "queue", "branch.json"));
app.MapGet("/Api/v1/Display/{apiKey}/{id}", (HttpRequest r) => Serve(r, "queue", "display.json"));
app.MapGet("/Api/v1/Ticket/Announce/{apiKey}/{id}/{lastId}", (string lastId) =>
{
    // The announcement after lastId: none once the poller has seen the one in the file.
    var announce = ReadJson("queue", "announce.json");
    if ((string?)announce["payload"]!["announceItem"]?["Id"] == lastId) announce["payload"]!["announceItem"] = null;
    return Results.Text(announce.ToJsonString(), "application/json");
});
app.MapGet("/Api/v1/Ticket/Announce/File/{apiKey}/{hash}", (HttpRequest r, string hash) => Serve(r, "queue", "announce", hash + ".mp3"));

// monitoring (monitorServer): the hub, and two routes that play the server's part
app.MapHub<MonitoringHub>("/hubs/monitoring");
app.MapPost("/monitoring/command", async (string apiKey, string command, string? data, string? id, IHubContext<MonitoringHub> hub) =>
{
    var connections = MonitoringHub.Agents.Where(a => a.Value.ApiKey == apiKey).Select(a => a.Key).ToList();
    id ??= Guid.NewGuid().ToString();
    await hub.Clients.Clients(connections).SendAsync("LiveSignageCommand", id, command, data ?? "");
    return Results.Ok(new { id, sent = connections.Count });
});
app.MapGet("/monitoring/agents", () => MonitoringHub.Agents.Select(a => new
{
    connectionId = a.Key, a.Value.ApiKey, a.Value.Name, a.Value.ConnectedAt, a.Value.LastMetrics, a.Value.LastMetricsAt,
}));

app.Run();

// The agent joins with ?apiKey=<apiKey>&name=<machine name> and sends SendMetrics(json).
class MonitoringHub : Hub
{
    public static readonly ConcurrentDictionary<string, MonitoredAgent> Agents = new();

    public override Task OnConnectedAsync()
    {
        var query = Context.GetHttpContext()!.Request.Query;
        Agents[Context.ConnectionId] = new MonitoredAgent { ApiKey = query["apiKey"], Name = query["name"], ConnectedAt = DateTime.UtcNow };
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        Agents.TryRemove(Context.ConnectionId, out _);
        return base.OnDisconnectedAsync(exception);
    }

    public void SendMetrics(string json)
    {
        if (!Agents.TryGetValue(Context.ConnectionId, out var agent)) return;
        agent.LastMetrics = json;
        agent.LastMetricsAt = DateTime.UtcNow;
    }
}

class MonitoredAgent
{
    public string? ApiKey { get; set; }
    public string? Name { get; set; }
    public DateTime ConnectedAt { get; set; }
    public string? LastMetrics { get; set; }
    public DateTime? LastMetricsAt { get; set; }
}

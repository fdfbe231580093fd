using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace SolteNo.Tests;

/// <summary>
/// Runs the real SolteNo.exe under mono-service, with a temporary folder as its TMPDIR, where
/// Mono and .NET both put the "SolteNoPipe" socket.
/// </summary>
public sealed class SolteNoService : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("solteno").FullName;

    public SolteNoService()
    {
        var exe = typeof(SolteNoService).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SolteNoExe").Value!;
        // Set before any pipe is opened here, so this process's pipe clients look in the same folder.
        Environment.SetEnvironmentVariable("TMPDIR", Dir);
        var psi = new ProcessStartInfo("mono-service", ["-l:" + Path.Combine(Dir, "lock"), exe]) { WorkingDirectory = Dir };
        using (var host = Process.Start(psi)!) { host.WaitForExit(); }
        for (var i = 0; i < 300 && !File.Exists(Path.Combine(Dir, "CoreFxPipe_SolteNoPipe")); i++) { Thread.Sleep(100); }
    }

    public void Dispose()
    {
        var lockFile = Path.Combine(Dir, "lock");
        if (File.Exists(lockFile)) { Process.GetProcessById(int.Parse(File.ReadAllText(lockFile).Trim())).Kill(); }
        Directory.Delete(Dir, true);
    }
}

public class SolteNoServiceTests : IClassFixture<SolteNoService>
{
    public SolteNoServiceTests(SolteNoService service) { }

    // The agent's exchange (SystemMetricsCollector): connect, write lines, read one reply line.
    private static JsonNode Request(params string[] lines)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        using var client = new NamedPipeClientStream(".", "SolteNoPipe", PipeDirection.InOut);
        client.ConnectAsync(3000, cts.Token).GetAwaiter().GetResult();
        using var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(client, new UTF8Encoding(false), false, 1024, leaveOpen: true);
        foreach (var line in lines) { writer.WriteLine(line); }
        return JsonNode.Parse(reader.ReadLineAsync().WaitAsync(cts.Token).GetAwaiter().GetResult()!)!;
    }

    [Fact]
    public void GetLibreMetricAnswersWithThisMachinesFigures()
    {
        var metrics = Request("GetLibreMetric");

        var memTotalKb = long.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
        Assert.Equal(Environment.MachineName, (string?)metrics["machineName"]);
        Assert.Equal(memTotalKb / 1048576.0, (double)metrics["memory"]!["totalGb"]!, 1);
        Assert.InRange((double)metrics["cpu"]!["utilizationPercent"]!, 0, 100);
    }

    [Fact]
    public void ConnectedIdleClientDoesNotBlockAnother()
    {
        using var idle = new NamedPipeClientStream(".", "SolteNoPipe", PipeDirection.InOut);
        idle.Connect(3000);

        Assert.NotNull(Request("GetLibreMetric")["memory"]);
    }

    [Fact]
    public void SetSystemDateTimeWithUnreadableValueGetsNoReplyAndTheServiceGoesOn()
    {
        // The only reply on the line is the metrics one: the clock request answers nothing.
        var metrics = Request("SetSystemDateTime:not a date", "GetLibreMetric");

        Assert.Equal(1, (int)metrics["schemaVersion"]!);
    }
}

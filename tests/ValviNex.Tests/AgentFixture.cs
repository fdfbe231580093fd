using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using ValviNex.Services;
using Xunit;

namespace ValviNex.Tests;

/// <summary>
/// One agent for all tests, as ValviNexHost starts it: a copy of 001_ValviNex/data (with the program
/// stand-ins) as the current directory, stubs/Windows/bin first on PATH, the agent's own
/// Program.CreateHostBuilder and Startup, and the cloud stand-in as a process on CloudPort.
/// </summary>
public sealed class AgentFixture : IDisposable
{
    public static readonly int CloudPort = FreePort();
    public static readonly string RepoRoot = Metadata("RepoRoot");
    public readonly string DataDir = Directory.CreateTempSubdirectory("valvinex-data").FullName;
    public readonly string CloudDataDir = Directory.CreateTempSubdirectory("valvinex-cloud").FullName;
    public readonly WebApplicationFactory<Program> Factory;
    private Process _cloud;

    public AgentFixture()
    {
        CopyDirectory(Path.Combine(RepoRoot, "001_ValviNex", "data"), DataDir);
        CopyDirectory(Path.Combine(RepoRoot, "stubs", "AgentPrograms"), DataDir);
        CopyDirectory(Path.Combine(RepoRoot, "stubs", "CloudServer", "data"), CloudDataDir);
        var configPath = Path.Combine(DataDir, "config.json");
        File.WriteAllText(configPath, File.ReadAllText(configPath).Replace("127.0.0.1:6263", "127.0.0.1:" + CloudPort)
            .Replace("\"screenSaverMode\": \"false\"", "\"screenSaverMode\": \"true\"").Replace("\"screenSaverIdleTimeout\": \"300\"", "\"screenSaverIdleTimeout\": \"3600\""));
        // Input just now, so the screen saver (an hour idle) waits for a test, whatever the machine's uptime.
        LastInput(TimeSpan.Zero);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs", "Windows", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        StartCloud();
        Environment.CurrentDirectory = DataDir;
        AppStaticsService.LoadConfigFileAsync().GetAwaiter().GetResult();
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseContentRoot(DataDir));
        Factory.CreateClient().Dispose();
        for (var i = 0; i < 600 && !Program.AgentStartedAndRunning; i++) Thread.Sleep(100);
    }

    [DllImport("user32.dll")]
    private static extern void SetLastInputTime(uint tickCount);

    [DllImport("kernel32.dll")]
    private static extern uint GetTickCount();

    /// <summary>Tells the user32 stand-in that the last input was the given time ago.</summary>
    public static void LastInput(TimeSpan ago) => SetLastInputTime(GetTickCount() - (uint)ago.TotalMilliseconds);

    /// <summary>How many times the player stand-in has been started (a line each in its log).</summary>
    public int PlayerLaunches()
    {
        var playerLog = Path.Combine(DataDir, "Player", "ValviNexPlayer.log");
        return File.Exists(playerLog) ? File.ReadAllLines(playerLog).Length : 0;
    }

    /// <summary>What was appended to a file since the given length.</summary>
    public static string Since(string path, long length)
    {
        if (!File.Exists(path)) return "";
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Seek(Math.Min(length, stream.Length), SeekOrigin.Begin);
        return new StreamReader(stream).ReadToEnd();
    }

    public T Service<T>() => Factory.Services.GetRequiredService<T>();

    /// <summary>A client of the agent; the LAN port a request is for is the port of its Host (as ProxyMiddleware reads it).</summary>
    public HttpClient Client() => Factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    public void StartCloud()
    {
        if (_cloud is { HasExited: false }) return;
        _cloud = Process.Start(new ProcessStartInfo("dotnet", [Metadata("CloudServerDll"), "--urls", "http://127.0.0.1:" + CloudPort, "--data", CloudDataDir]) { RedirectStandardOutput = true });
        _cloud.OutputDataReceived += (_, _) => { };
        _cloud.BeginOutputReadLine();
        for (var i = 0; i < 300; i++)
        {
            try { using var tcp = new TcpClient("127.0.0.1", CloudPort); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public void StopCloud()
    {
        if (_cloud is { HasExited: false }) { _cloud.Kill(true); _cloud.WaitForExit(); }
    }

    public void Dispose()
    {
        Factory.Dispose();
        StopCloud();
        try { Directory.Delete(DataDir, true); Directory.Delete(CloudDataDir, true); } catch (IOException) { }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string Metadata(string key) => typeof(AgentFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;

    private static void CopyDirectory(string from, string to)
    {
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(from, to));
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(from, to), true);
    }
}

[CollectionDefinition("Agent")]
public class AgentCollection : ICollectionFixture<AgentFixture> { }

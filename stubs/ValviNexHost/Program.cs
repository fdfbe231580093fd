// Stands in for the Windows desktop session's start of the agent (ValviNex's Program.Main, which
// needs Windows: mutex, Win32 calls, the WinForms tray). Given a data folder in place of
// C:\ValviNex, it makes that folder the current directory, loads the config as Main does (its
// "port" key into Program.Port) and runs the agent's own host; the agent's Startup does the rest.
// stubs/Windows/bin goes first on PATH, so the Windows programs the agent starts by name are the
// stand-ins there.
using ValviNex.Services;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

if (args.Length < 1 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: ValviNexHost <data folder> [host arguments]");
    return 2;
}

var windowsBin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "Windows", "bin"));
Environment.SetEnvironmentVariable("PATH", windowsBin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

Environment.CurrentDirectory = Path.GetFullPath(args[0]);

AppStaticsService.LoadConfigFileAsync().Wait();
string fileContent = AppStaticsService.ConfigFileContent;
if (string.IsNullOrWhiteSpace(fileContent))
{
    Console.Error.WriteLine("config.json is empty.");
    return 1;
}
var config = JsonConvert.DeserializeObject<Dictionary<string, string>>(fileContent);
if (config.ContainsKey("port"))
{
    ValviNex.Program.Port = int.Parse(config["port"]);
}

ValviNex.Program.CreateHostBuilder(args.Skip(1).ToArray()).Build().Run();
return 0;

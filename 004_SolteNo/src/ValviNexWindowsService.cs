using NLog;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolteNo
{
    /// <summary>
    /// Serves the agent over the "SolteNoPipe" named pipe (hardware metrics, clock setting) and
    /// keeps the agent running unless it exited on purpose.
    /// </summary>
    public class ValviNexWindowsService : ServiceBase
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        private const string PipeName = "SolteNoPipe";
        private const string SetSystemDateTimeCommand = "SetSystemDateTime:";
        private const string AgentFolder = @"C:\ValviNex";
        private const string AgentExePath = @"C:\ValviNex\ValviNex.exe";
        private const string GracefulExitFlag = @"C:\ValviNex\gracefulexit.flag";

        private CancellationTokenSource _cts;
        private NamedPipeServerStream _waitingServer;
        private Timer _agentTimer;
        private Process _agent;
        private bool _agentChecked;

        public ValviNexWindowsService()
        {
            // The agent looks for an installed service by this name.
            ServiceName = "ValviNexWindowsService";
        }

        protected override void OnStart(string[] args)
        {
            PrintServiceHelper.Init();

            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            Task.Run(() => ListenAsync(token));

            // The first check launches the agent when it is not running; later ones relaunch it
            // only when it exited without leaving the graceful-exit flag.
            _agentTimer = new Timer(_ => CheckAgent(), null, 0, 30000);
        }

        protected override void OnStop()
        {
            _agentTimer?.Dispose();
            _cts?.Cancel();
            // Disposing the waiting instance also ends a wait that ignores the token.
            _waitingServer?.Dispose();
            LibreMetricsReader.Close();
        }

        private async Task ListenAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                NamedPipeServerStream server = null;
                try
                {
                    server = CreateServer();
                    _waitingServer = server;
                    await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                    // Each client is served on its own task while the next instance waits, so
                    // several clients can be connected at once.
                    var connected = server;
                    server = null;
                    _ = Task.Run(() => HandleClient(connected));
                }
                catch (Exception ex)
                {
                    server?.Dispose();
                    if (!token.IsCancellationRequested)
                    {
                        Logger.Log(NLog.LogLevel.Error, "Pipe server failed: " + ex.Message);
                        await Task.Delay(1000).ConfigureAwait(false);
                    }
                }
            }
        }

        private static NamedPipeServerStream CreateServer()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }

            // The agent runs in the user's session, not as an administrator, so signed-in users
            // are given read and write access to the service's pipe.
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024, security);
        }

        private static void HandleClient(NamedPipeServerStream server)
        {
            try
            {
                using (server)
                using (var reader = new StreamReader(server, new UTF8Encoding(false), false, 1024, true))
                using (var writer = new StreamWriter(server, new UTF8Encoding(false), 1024, true) { AutoFlush = true })
                {
                    // One UTF-8 line per request until the client closes its end.
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line == "GetLibreMetric")
                        {
                            writer.WriteLine(LibreMetricsReader.GetMetricsJson());
                        }
                        else if (line.StartsWith(SetSystemDateTimeCommand, StringComparison.Ordinal))
                        {
                            // No reply: the agent writes the command and closes the pipe.
                            SetSystemDateTime(line.Substring(SetSystemDateTimeCommand.Length));
                        }
                        else
                        {
                            Logger.Log(NLog.LogLevel.Warn, $"Unknown pipe request: {line}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(NLog.LogLevel.Error, "Pipe client failed: " + ex.Message);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEMTIME
        {
            public short wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetSystemTime(ref SYSTEMTIME time);

        /// <summary>
        /// The value is the server's date header as the agent received it; a value that does not
        /// parse, or a clock that cannot be set, is logged and the service goes on.
        /// </summary>
        private static void SetSystemDateTime(string value)
        {
            try
            {
                if (!DateTime.TryParse(value, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc))
                {
                    Logger.Log(NLog.LogLevel.Warn, $"Unrecognised server date: {value}");
                    return;
                }

                var time = new SYSTEMTIME
                {
                    wYear = (short)utc.Year, wMonth = (short)utc.Month, wDayOfWeek = (short)utc.DayOfWeek, wDay = (short)utc.Day,
                    wHour = (short)utc.Hour, wMinute = (short)utc.Minute, wSecond = (short)utc.Second, wMilliseconds = (short)utc.Millisecond,
                };
                if (SetSystemTime(ref time))
                    Logger.Log(NLog.LogLevel.Info, $"System time set to {utc:o}");
                else
                    Logger.Log(NLog.LogLevel.Error, $"Failed to set system time to {utc:o}. Error: {Marshal.GetLastWin32Error()}");
            }
            catch (Exception ex)
            {
                Logger.Log(NLog.LogLevel.Error, "Setting the system time failed: " + ex.Message);
            }
        }

        private void CheckAgent()
        {
            try
            {
                // The launched process is checked directly as well, since Mono names its own child
                // processes by path rather than by name.
                if ((_agent != null && !_agent.HasExited) || Process.GetProcessesByName("ValviNex").Length > 0)
                {
                    _agentChecked = true;
                    return;
                }

                // The agent writes the flag on a deliberate exit and deletes it when it starts.
                if (_agentChecked && File.Exists(GracefulExitFlag))
                {
                    return;
                }
                _agentChecked = true;

                if (!File.Exists(AgentExePath))
                {
                    Logger.Log(NLog.LogLevel.Info, $"Executable not found at {AgentExePath}.");
                    return;
                }

                _agent = Process.Start(new ProcessStartInfo { FileName = AgentExePath, WorkingDirectory = AgentFolder, UseShellExecute = false });
                Logger.Log(NLog.LogLevel.Info, $"Launched {AgentExePath}");
            }
            catch (Exception ex)
            {
                Logger.Log(NLog.LogLevel.Error, "Checking the agent failed: " + ex.Message);
            }
        }
    }
}

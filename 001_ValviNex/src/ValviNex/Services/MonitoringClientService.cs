using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;

namespace ValviNex.Services
{
    /// <summary>
    /// The agent's link to the monitoring server (monitorServer, or the backup server while the
    /// main one is down): a SignalR connection to its hubs/monitoring hub that reports this
    /// machine's metrics and takes live signage commands for the player. It also brings the agent
    /// package into the shared folder for the agents that update through this one.
    /// </summary>
    public class MonitoringClientService
    {
        private readonly AppStaticsService _appStaticsService;
        private readonly BackupServerService _backupServerService;
        private readonly SharedAssetsService _sharedAssetsService;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<MonitoringClientService> _logger;
        private readonly System.Timers.Timer _metricsTimer;
        private readonly object _connectionLock = new object();
        private readonly object _commandLock = new object();
        private HubConnection _connection;
        private CancellationTokenSource _connectCancellation;
        private (bool Received, string Id, string Command, string Data) _liveSignageCommand;
        private bool _updating;

        public MonitoringClientService(AppStaticsService appStaticsService, BackupServerService backupServerService, SharedAssetsService sharedAssetsService, IHttpClientFactory httpClientFactory, ILogger<MonitoringClientService> logger)
        {
            _appStaticsService = appStaticsService;
            _backupServerService = backupServerService;
            _sharedAssetsService = sharedAssetsService;
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            _metricsTimer = new System.Timers.Timer(60 * 1000);
            _metricsTimer.Elapsed += async (sender, e) => await SendMetricsAsync();
        }

        /// <summary>
        /// (Re)connects to the monitoring server named by the current settings. Returns at once:
        /// the connection is tried in the background every 30 seconds until it holds, and then
        /// kept up by the client's automatic reconnect, and by those tries again once that gives up.
        /// </summary>
        public void Initialize()
        {
            HubConnection oldConnection;
            CancellationTokenSource cancellation;
            lock (_connectionLock)
            {
                _metricsTimer.Stop();
                _connectCancellation?.Cancel();
                oldConnection = _connection;
                _connection = null;

                var monitorServer = _appStaticsService.AppStates.TryGetValue("monitorServer", out var monitorUrl) ? monitorUrl : null;
                if (_backupServerService.BackupMode && !string.IsNullOrWhiteSpace(_backupServerService.BackupServerUrl))
                {
                    monitorServer = _backupServerService.BackupServerUrl;
                }
                _appStaticsService.AppStates.TryGetValue("apiKey", out var apiKey);
                if (oldConnection != null)
                {
                    _ = oldConnection.DisposeAsync().AsTask();
                }
                if (string.IsNullOrWhiteSpace(monitorServer) || string.IsNullOrWhiteSpace(apiKey) || !Flurl.Url.IsValid(monitorServer))
                {
                    _logger.LogInformation("Initialize: no monitor server or api key");
                    return;
                }
                if (!monitorServer.EndsWith("/"))
                {
                    monitorServer += "/";
                }

                var hubUrl = $"{monitorServer}hubs/monitoring?apiKey={Uri.EscapeDataString(apiKey)}&name={Uri.EscapeDataString(Environment.MachineName)}";
                var connection = new HubConnectionBuilder()
                    .WithUrl(hubUrl)
                    .WithAutomaticReconnect()
                    .Build();
                connection.On<string, string, string>("LiveSignageCommand", (id, command, data) =>
                {
                    _logger.LogInformation($"LiveSignageCommand: {id} {command}");
                    lock (_commandLock)
                    {
                        _liveSignageCommand = (true, id, command, data);
                    }
                });
                connection.Reconnected += async connectionId => await SendMetricsAsync();

                _connection = connection;
                _connectCancellation = cancellation = new CancellationTokenSource();
                connection.Closed += error => ConnectAsync(connection, hubUrl, cancellation.Token);
                _ = ConnectAsync(connection, hubUrl, cancellation.Token);
            }
        }

        private async Task ConnectAsync(HubConnection connection, string hubUrl, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await connection.StartAsync(cancellationToken);
                    _logger.LogInformation("ConnectAsync: connected to " + hubUrl);
                    await SendMetricsAsync();
                    _metricsTimer.Start();
                    return;
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    _logger.LogWarning($"ConnectAsync: connecting to {hubUrl} failed: {ex.Message}");
                }
                catch
                {
                    return;
                }

                try
                {
                    await Task.Delay(30000, cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    return;
                }
            }
        }

        private async Task SendMetricsAsync()
        {
            var connection = _connection;
            if (connection == null || connection.State != HubConnectionState.Connected)
            {
                return;
            }
            try
            {
                var metrics = await Task.Run(() => new SystemMetricsCollector(_logger).CollectSystemMetricsJson());
                await connection.InvokeAsync("SendMetrics", metrics);
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"SendMetricsAsync: sending metrics failed: {ex.Message}");
            }
        }

        public bool IsConnected()
        {
            return _connection?.State == HubConnectionState.Connected;
        }

        /// <summary>
        /// The live signage command last sent by the server, once: Received is false and the rest
        /// null until the next command comes.
        /// </summary>
        public (bool Received, string Id, string Command, string Data) GetAndResetLiveSignageCommand()
        {
            lock (_commandLock)
            {
                var command = _liveSignageCommand;
                _liveSignageCommand = default;
                return command;
            }
        }

        /// <summary>
        /// Brings the agent package the server offers (Api/v1/App/Agent: ValviNexFileName and
        /// ValviNexUrl) into Shared/agent, with the server's answer as its info. Skipped when the
        /// shared folder already holds that package, unless force. Runs in the background.
        /// </summary>
        public void Update(bool force)
        {
            lock (_connectionLock)
            {
                if (_updating)
                {
                    return;
                }
                _updating = true;
            }
            _ = Task.Run(async () =>
            {
                var tmpFilePath = string.Empty;
                try
                {
                    var serverUrl = _appStaticsService.AppStates["serverUrl"];
                    if (!serverUrl.EndsWith("/"))
                    {
                        serverUrl += "/";
                    }
                    var client = _httpClientFactory.CreateClient("AgentClient");
                    client.Timeout = TimeSpan.FromMinutes(10);
                    client.BaseAddress = new Uri(serverUrl);
                    var response = await client.GetAsync("Api/v1/App/Agent");
                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.LogError($"Update: Api/v1/App/Agent answered {response.StatusCode}");
                        return;
                    }
                    var agentInfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(await response.Content.ReadAsStringAsync());
                    if (agentInfo == null || !agentInfo.TryGetValue("ValviNexFileName", out var fileName) || !agentInfo.TryGetValue("ValviNexUrl", out var fileUrl))
                    {
                        _logger.LogError("Update: no package named by Api/v1/App/Agent");
                        return;
                    }

                    var sharedInfo = await _sharedAssetsService.GetSharedAgentInfoAsync();
                    if (!force && sharedInfo != null && sharedInfo.TryGetValue("ValviNexFileName", out var sharedFileName) && sharedFileName == fileName &&
                        File.Exists(Path.Combine(_sharedAssetsService.AgentPath, fileName)))
                    {
                        return;
                    }

                    tmpFilePath = Path.Combine(Path.GetTempPath(), fileName);
                    using (var fileResponse = await client.GetAsync(fileUrl, HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (!fileResponse.IsSuccessStatusCode)
                        {
                            _logger.LogError($"Update: {fileUrl} answered {fileResponse.StatusCode}");
                            return;
                        }
                        await using var fileStream = File.Create(tmpFilePath);
                        await fileResponse.Content.CopyToAsync(fileStream);
                    }

                    if (await _sharedAssetsService.CreateSharedAgentUpdateAsync(tmpFilePath, agentInfo))
                    {
                        _logger.LogInformation("Update: shared " + fileName);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Update");
                }
                finally
                {
                    try
                    {
                        if (File.Exists(tmpFilePath))
                        {
                            File.Delete(tmpFilePath);
                        }
                    }
                    catch { }
                    _updating = false;
                }
            });
        }
    }
}

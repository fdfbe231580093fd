/*
 * Watches the main server's health and switches into and out of backup mode. Initialize reads the
 * server URL and the backup URLs from AppStates, and it runs the five-minute poll only when both
 * backup URLs are set. In normal mode, three failed polls in a row switch to backup mode, provided
 * the backup server answers. In backup mode, the first successful check of the main server
 * switches back. Each switch re-initializes the monitoring client, if one is assigned, and kills
 * the running player processes.
 */
using System.Diagnostics;
using System.Timers;

namespace ValviNex.Services;

public class BackupServerService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AppStaticsService _appStaticsService;
    private readonly ILogger<BackupServerService> _logger;
    private readonly System.Timers.Timer _pollingTimer;

    public int MainServerOfflineCount { get; set; } = 0;
    public string? ServerUrl { get; set; } = null;
    public string BackupServerUrl { get; set; } = "";
    public string BackupFrontEndUrl { get; set; } = "";
    public bool BackupMode { get; private set; } = false;
    /// <summary>
    /// Counts consecutive failed polls of the main server. It resets on a success, on a switch, and
    /// when the backup server is down as well.
    /// </summary>
    public int OfflineCount { get; private set; } = 0;
    public MonitoringClientService MonitoringClientService { get; set; }

    public BackupServerService(AppStaticsService appStaticsService, IHttpClientFactory httpClientFactory, ILogger<BackupServerService> logger)
    {
        _appStaticsService = appStaticsService;
        _httpClientFactory = httpClientFactory;
        _logger = logger;

        // 300,000 ms is five minutes, so a switch to backup comes roughly 10 to 15 minutes after
        // the main server goes down.
        _pollingTimer = new System.Timers.Timer(300000);
        _pollingTimer.Elapsed += pollingTimer_Elapsed;
    }

    public void Initialize()
    {
        // Reads AppStates by direct index, so "serverUrl" must already be present.
        ServerUrl = _appStaticsService.AppStates["serverUrl"];
        if (!ServerUrl.EndsWith("/"))
            ServerUrl = ServerUrl + '/';

        UpdateBackupUrls();
    }

    private void UpdateBackupUrls()
    {
        BackupServerUrl = _appStaticsService.AppStates.ContainsKey("backupServerUrl") ? _appStaticsService.AppStates["backupServerUrl"] : "";
        BackupFrontEndUrl = _appStaticsService.AppStates.ContainsKey("backupFrontEndUrl") ? _appStaticsService.AppStates["backupFrontEndUrl"] : "";

        if (!string.IsNullOrWhiteSpace(BackupServerUrl) && !BackupServerUrl.EndsWith("/"))
            BackupServerUrl = BackupServerUrl + '/';

        if (!string.IsNullOrWhiteSpace(BackupFrontEndUrl) && !BackupFrontEndUrl.EndsWith("/"))
            BackupFrontEndUrl = BackupFrontEndUrl + '/';

        _logger.LogInformation("BackupServer: " + BackupServerUrl);
        _logger.LogInformation("BackupFrontEnd: " + BackupFrontEndUrl);

        // Polling needs both backup URLs. If either is blank the timer is stopped, so clearing the
        // backup settings also ends polling.
        if (!string.IsNullOrWhiteSpace(BackupServerUrl) && !string.IsNullOrWhiteSpace(BackupFrontEndUrl))
        {
            _logger.LogInformation("start polling");
            
            _pollingTimer.Start();
        }
        else
        {
            _pollingTimer.Stop();
        }
    }

    /// <summary>
    /// A non-success status or any exception counts as offline.
    /// </summary>
    public async Task<bool> IsMainServerOk()
    {
        var httpClient = _httpClientFactory.CreateClient("AgentClient");
        httpClient.BaseAddress = new Uri(ServerUrl);
        try
        {
            var response = await httpClient.GetAsync("Api/v1/App/IsOnline");
            if (response.IsSuccessStatusCode)
            {
                return true;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    public async Task<bool> IsBackupServerServerOk()
    {
        var httpClient = _httpClientFactory.CreateClient("AgentClient");
        httpClient.BaseAddress = new Uri(BackupServerUrl);
        try
        {
            var response = await httpClient.GetAsync("Api/v1/App/IsOnline");
            if (response.IsSuccessStatusCode)
            {
                return true;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Example: polls fail at 5, 10 and 15 minutes, OfflineCount reaches 3 and the backup server is
    /// checked. If the backup is down too, the count resets and three more failures are needed.
    /// </summary>
    private async void pollingTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (!BackupMode)
        {
            var mainServerIsOk = await IsMainServerOk();
            if (!mainServerIsOk)
            {
                OfflineCount++;
                _logger.LogInformation($"ReportingOfflineServer: count:{OfflineCount}, backup mode:{BackupMode}");

                if (OfflineCount >= 3)
                {
                    var backupOk = await IsBackupServerServerOk();
                    if (backupOk)
                    {
                        SwitchServer();
                    }
                    else
                    {
                        OfflineCount = 0;
                    }
                }
            }
            else
            {
                OfflineCount = 0;
            }
        }
        else
        {
            var mainServerIsOk = await this.IsMainServerOk();
            if (mainServerIsOk)
            {
                SwitchServer();
            }
        }
    }

    private void SwitchServer()
    {
        OfflineCount = 0;
        // Toggles rather than sets the mode, so it must only be called when a flip is wanted. Both
        // callers check BackupMode first.
        BackupMode = !BackupMode;
        _logger.LogInformation($"SwitchServer: backup mode:{BackupMode}");
        this.MonitoringClientService?.Initialize();
        // Players are looked up under both process names. Kill errors, such as a process that has
        // already exited, are swallowed so the loop goes on.
        foreach (var process in Process.GetProcessesByName("ValviNexPlayer"))
        {
            try { process.Kill(); } catch { }
        }

        foreach (var process in Process.GetProcessesByName("ValviNexPlayer.scr"))
        {
            try { process.Kill(); } catch { }
        }
    }
}

/*
 * Runs a power schedule for the machine that the server supplies. Initialize reads the server URL,
 * the stored mode and the API key from AppStates, fetches the schedule at once and starts a
 * 15-second check. After that the schedule is fetched every 30 minutes. When the server's mode
 * differs from the stored one, the new mode is saved and Initialize runs again. In "display" mode
 * the times go to DisplayService, while "hibernate" and "poweroff" act on the machine just after
 * OffTime. Resuming from sleep restarts the whole cycle.
 */
using System.Diagnostics;
using System.Timers;
using ValviNex.Helpers;
using Flurl;
using Microsoft.Win32;
using Newtonsoft.Json;
using IO = System.IO;

namespace ValviNex.Services;

public class AutoPowerService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AppStaticsService _appStaticsService;
    private readonly ILogger<AutoPowerService> _logger;
    private readonly System.Timers.Timer _updateTimesTimer;
    private readonly System.Timers.Timer _checkPowerScheduleTimer;
    private readonly LockService _lockService;
    private readonly DisplayService _displayService;
    /// <summary>
    /// Initialize makes this end with '/', so the relative API paths resolve beneath it instead of
    /// replacing its last segment.
    /// </summary>
    private string _serverUrl;
    private string _apiKey;

    public string AutoPowerConfig { get; set; }
    public DateTime? OffTime { get; set; }
    public DateTime? OnTime { get; set; }

    public AutoPowerService(IHttpClientFactory httpClientFactory, AppStaticsService appStaticsService,
        ILogger<AutoPowerService> logger, LockService lockService, DisplayService displayService)
    {
        _httpClientFactory = httpClientFactory;
        _appStaticsService = appStaticsService;
        _logger = logger;
        _lockService = lockService;
        _displayService = displayService;

        _updateTimesTimer = new System.Timers.Timer(30 * 60 * 1000);
        _updateTimesTimer.Elapsed += _updateTimesTimer_Elapsed;

        // With checks every 15 seconds, about four of them fall inside the 60-second window after
        // OffTime.
        _checkPowerScheduleTimer = new System.Timers.Timer(15 * 1000);
        _checkPowerScheduleTimer.Elapsed += _checkPowerScheduleTimer_Elapsed;

        SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
    }

    public void Initialize()
    {
        // Both timers are stopped first, so a repeated Initialize after a mode change or a resume
        // starts clean. If the server URL is missing or invalid they stay stopped.
        _updateTimesTimer.Stop();
        _checkPowerScheduleTimer.Stop();

        if (!_appStaticsService.AppStates.ContainsKey("serverUrl") ||
            string.IsNullOrWhiteSpace(_appStaticsService.AppStates["serverUrl"]) ||
            !Url.IsValid(_appStaticsService.AppStates["serverUrl"]))
        {
            return;
        }

        _serverUrl = _appStaticsService.AppStates["serverUrl"];
        if (!_serverUrl.EndsWith("/"))
            _serverUrl += "/";

        if (_appStaticsService.AppStates.ContainsKey("autoPower") &&
            !string.IsNullOrWhiteSpace(_appStaticsService.AppStates["autoPower"]))
        {
            AutoPowerConfig = _appStaticsService.AppStates["autoPower"];
        }
        else
        {
            AutoPowerConfig = "off";
        }

        if (_appStaticsService.AppStates.ContainsKey("apiKey") &&
            !string.IsNullOrWhiteSpace(_appStaticsService.AppStates["apiKey"]))
        {
            _apiKey = _appStaticsService.AppStates["apiKey"];
        }

        // Fetches the schedule now instead of waiting 30 minutes. With no API key that call
        // returns at once, and the refresh timer stays stopped.
        _updateTimesTimer_Elapsed(null, null);

        _checkPowerScheduleTimer.Start();
    }

    /// <summary>
    /// Pauses the refresh timer while the request runs, so slow responses cannot overlap. The timer
    /// is restarted at the end unless the method returned early.
    /// </summary>
    private async void _updateTimesTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_apiKey))
        {
            return;
        }

        _updateTimesTimer.Stop();
        var httpClient = _httpClientFactory.CreateClient("AgentClient");
        httpClient.BaseAddress = new Uri(_serverUrl);
        try
        {
            var response = await httpClient.GetAsync($"Api/v1/Signage/{_apiKey}/AutoPower/Schedule");
            if (response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<AutoPowerResponse>(responseContent);

                if (result != null)
                {
                    if (OnTime != result.On || OffTime != result.Off)
                    {
                        _logger.LogInformation($"auto power: on:{result.On} off:{result.Off} and mode:{result.Mode}");
                    }

                    OnTime = result.On;
                    OffTime = result.Off;
                    // An explicit null or blank mode in the JSON overrides the class default, so a
                    // blank mode becomes "off" here.
                    if (string.IsNullOrWhiteSpace(result.Mode))
                    {
                        result.Mode = "off";
                    }

                    // Display mode is passed on only when both times are present. Every other
                    // mode, "off" included, forces the display on.
                    if (result.Mode == "display")
                    {
                        if (result.On.HasValue && result.Off.HasValue)
                        {
                            _displayService.SetAutoPowerSchedule(result.On.Value, result.Off.Value);
                        }
                    }
                    else
                    {
                        _displayService.EnsureDisplayOn();
                    }

                    if (AutoPowerConfig != result.Mode)
                    {
                        AutoPowerConfig = result.Mode;
                        if (_appStaticsService.AppStates.ContainsKey("autoPower"))
                        {
                            _appStaticsService.AppStates["autoPower"] = AutoPowerConfig;
                        }
                        else
                        {
                            _appStaticsService.AppStates.Add("autoPower", AutoPowerConfig);
                        }

                        var saved = await _appStaticsService.SaveAppStates();
                        if (!saved)
                        {
                            Task.Delay(1000).Wait();
                            await _appStaticsService.SaveAppStates();
                        }

                        // Initialize reloads AutoPowerConfig from AppStates, which now holds the
                        // server's mode, so the nested fetch finds no change. Initialize also
                        // restarts both timers, which is why this path returns before the Start
                        // below.
                        Initialize();
                        return;
                    }
                }
            }
        }
        catch (Exception exp)
        {
            _logger.LogError(exp, "update power times checker");
        }

        _updateTimesTimer.Start();
    }

    /// <summary>
    /// Acts only in "hibernate" or "poweroff" mode and only when OffTime is set. In any other case
    /// it returns without stopping, so the timer keeps ticking. Otherwise the timer is paused
    /// during the check and restarted on every path that does not power down.
    /// </summary>
    private void _checkPowerScheduleTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        if (OffTime == null || AutoPowerConfig == "off" || AutoPowerConfig == "display")
        {
            return;
        }

        _checkPowerScheduleTimer.Stop();

        // Example: with OffTime at 22:00:00, only ticks between 22:00:00 and 22:01:00 act. A tick
        // outside that window does nothing.
        if (OffTime < DateTime.Now && DateTime.Now < OffTime.Value.AddSeconds(60))
        {
            // Example: off at 22:00 and on at 22:03 skips the action. Any OnTime earlier than
            // OffTime skips it too.
            if (OnTime != null && OnTime < OffTime.Value.AddMinutes(5))
            {
                _logger.LogInformation("auto power: on time is less than 5 minutes after off time, skipping auto power action");
                _checkPowerScheduleTimer.Start();
                return;
            }

            if (OnTime != null && OnTime > OffTime && AutoPowerConfig == "hibernate")
            {
                ScheduleOnTime(OnTime.Value);
            }

            if (AutoPowerConfig == "hibernate")
            {
                Hibernate();
                return;
            }

            if (AutoPowerConfig == "poweroff")
            {
                ShutDown();
                return;
            }
        }

        _checkPowerScheduleTimer.Start();
    }

    private void ShutDown()
    {
        _logger.LogInformation("auto power: shutting down");

        _checkPowerScheduleTimer.Stop();
        _updateTimesTimer.Stop();
        // /s powers off and /t 5 waits five seconds first. Both timers are already stopped, so
        // nothing else fires in the meantime.
        var psi = new ProcessStartInfo("shutdown", "/s /t 5")
        {
            CreateNoWindow = true,
            UseShellExecute = false
        };
        Process.Start(psi);
    }

    private void Hibernate()
    {
        _logger.LogInformation("auto power: hibernating");

        _checkPowerScheduleTimer.Stop();
        _updateTimesTimer.Stop();

        try
        {
            System.Windows.Forms.Application.SetSuspendState(System.Windows.Forms.PowerState.Hibernate, false, false);
        }
        catch (Exception ee)
        {
            _logger.LogError(ee, "auto power: hibernating");
            // Not hibernated, so the schedule goes on.
            _updateTimesTimer.Start();
            _checkPowerScheduleTimer.Start();
        }
    }

    private void ScheduleOnTime(DateTime onTime)
    {
        try
        {
            var wakeUp = new WakeUP();
            wakeUp.SetWakeUpTime(onTime);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "auto power: scheduling wake time");
        }
    }

    private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        _logger.LogInformation($"auto power: power mode change, mode: {e.Mode}");
        // Only Resume is handled. It closes the signage, waits 3 seconds, clears IgnoreLock and
        // calls Initialize, which restarts the timers that Hibernate or ShutDown stopped.
        if (e.Mode == PowerModes.Resume)
        {
            Helpers.Helpers.CloseSignage(_appStaticsService, _lockService, _logger);
            Task.Delay(3000).Wait();
            _lockService.IgnoreLock = false;
            Initialize();
        }
    }
}

public class AutoPowerResponse
{
    public DateTime? On { get; set; }
    public DateTime? Off { get; set; }
    public string Mode { get; set; } = "off";
}

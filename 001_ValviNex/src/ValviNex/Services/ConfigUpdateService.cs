/*
 * Writes caller-supplied configuration into AppStates, saves it and updates the services that
 * depend on it. For the main config, the "cdn" value is compared as a URL. A change there is
 * reported back and the services are left alone. Any other main save reloads configs from the main
 * server and then re-initializes monitoring, auto power, signage panel, queue and display in turn.
 * A POS config save only notifies the self-checkout service.
 */
namespace ValviNex.Services;

public class ConfigUpdateService
{
    private readonly AppStaticsService _appStaticsService;
    private readonly LockService _lockService;
    private readonly AutoPowerService _autoPowerService;
    private readonly SignagePanelUpdateService _signagePanelUpdateService;
    private readonly QueueService _queueService;
    private readonly DisplayService _displayService;
    private readonly SelfCheckoutService _selfCheckoutService;

    public ConfigUpdateService(
        AppStaticsService appStaticsService,
        LockService lockService,
        AutoPowerService autoPowerService,
        SignagePanelUpdateService signagePanelUpdateService,
        QueueService queueService,
        DisplayService displayService,
        SelfCheckoutService selfCheckoutService)
    {
        _appStaticsService = appStaticsService;
        _lockService = lockService;
        _autoPowerService = autoPowerService;
        _signagePanelUpdateService = signagePanelUpdateService;
        _queueService = queueService;
        _displayService = displayService;
        _selfCheckoutService = selfCheckoutService;
    }

    public async Task<(bool Saved, bool ServicesChanged)> SaveMainConfigAsync(
        Dictionary<string, string>? configs,
        Action initializeMonitoring)
    {
        // Null configs means there is nothing to save. A null callback throws.
        if (configs is null) return (false, false);
        if (initializeMonitoring is null) throw new ArgumentNullException(nameof(initializeMonitoring));

        bool isServerChanged = false;
        foreach (var config in configs)
        {
            string value = config.Value;
            // The key match ignores case. The value is normalized before it is compared and
            // stored, and a missing old value counts as a change.
            if (config.Key.Equals("cdn", System.StringComparison.OrdinalIgnoreCase))
            {
                value = Helpers.Helpers.NormalizeUrl(value);
                if (!_appStaticsService.AppStates.TryGetValue(config.Key, out var oldValue) ||
                    !Helpers.Helpers.CompareUrls(oldValue, value))
                {
                    isServerChanged = true;
                }
            }

            // Values go into the in-memory AppStates before saving, so they stay there even if
            // both save attempts fail.
            _appStaticsService.AppStates[config.Key] = value;
        }

        var saved = await SaveAppStatesWithRetryAsync(isServerChanged, 1000);
        if (!saved)
        {
            return (false, isServerChanged);
        }

        if (isServerChanged)
        {
            // When cdn has changed, re-initializing the services is left to the caller.
            return (true, true);
        }

        // The lock is taken first, then configs are refreshed from the main server, and only then
        // are the services below initialized.
        _lockService.Lock();
        await _appStaticsService.UpdateConfigsFromMainServerAsync();
        initializeMonitoring();
        _autoPowerService.Initialize();
        _signagePanelUpdateService.Initialize();
        _queueService.BranchConfigsUpdate();
        _displayService.Reset();
        return (true, false);
    }

    public async Task<bool> SavePosConfigAsync(Dictionary<string, string>? configs)
    {
        if (configs is null) return false;

        foreach (var config in configs)
        {
            _appStaticsService.AppStates[config.Key] = config.Value;
        }

        var saved = await SaveAppStatesWithRetryAsync(false, 500);
        if (!saved)
        {
            return false;
        }

        _selfCheckoutService.PosConfigUpdated();
        return true;
    }

    /// <summary>
    /// At most two attempts. Example: with 1000 ms, a failed first save waits one second, and the
    /// second result is returned as it is.
    /// </summary>
    private async Task<bool> SaveAppStatesWithRetryAsync(bool isServerChanged, int retryDelayMilliseconds)
    {
        var saved = await _appStaticsService.SaveAppStates(isServerChanged);
        if (saved) return true;

        await Task.Delay(retryDelayMilliseconds);
        return await _appStaticsService.SaveAppStates(isServerChanged);
    }
}

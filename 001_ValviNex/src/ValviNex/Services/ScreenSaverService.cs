using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ValviNex.Services
{
    /// <summary>
    /// Brings the signage back when nobody has used the machine for a while. Driven by the config
    /// (screenSaverMode "true", screenSaverIdleTimeout in seconds), or by a command that started
    /// another program: then, once idle for the command's timeout, that program is ended before
    /// the signage opens, and the config takes over again.
    /// </summary>
    public class ScreenSaverService
    {
        private readonly AppStaticsService _appStaticsService;
        private readonly LockService _lockService;
        private readonly BackupServerService _backupServerService;
        private readonly LayoutTemplateService _layoutTemplateService;
        private readonly QueueService _queueService;
        private readonly ILogger<ScreenSaverService> _logger;
        private readonly System.Timers.Timer _idleCheckTimer;
        private int _timeoutSeconds;
        private bool _byCommand;
        private string _exePath;
        /// <summary>
        /// The last input before the signage was opened, so one idle spell opens it once.
        /// </summary>
        private uint? _openedAfterInput;

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("kernel32.dll")]
        private static extern uint GetTickCount();

        public ScreenSaverService(AppStaticsService appStaticsService, LockService lockService, BackupServerService backupServerService, LayoutTemplateService layoutTemplateService, QueueService queueService, ILogger<ScreenSaverService> logger)
        {
            _appStaticsService = appStaticsService;
            _lockService = lockService;
            _backupServerService = backupServerService;
            _layoutTemplateService = layoutTemplateService;
            _queueService = queueService;
            _logger = logger;
            _idleCheckTimer = new System.Timers.Timer(5000);
            _idleCheckTimer.Elapsed += IdleCheckTimer_Elapsed;
        }

        /// <summary>
        /// active false: follow the config. active true: watch with the given timeout; byCommand
        /// marks exePath as the program to end when the time comes.
        /// </summary>
        public void Init(bool active, bool byCommand = false, int timeout = 0, string exePath = null)
        {
            _idleCheckTimer.Stop();
            if (!active)
            {
                byCommand = false;
                exePath = null;
                active = _appStaticsService.AppStates.TryGetValue("screenSaverMode", out var mode) && mode == "true";
                if (!_appStaticsService.AppStates.TryGetValue("screenSaverIdleTimeout", out var idleTimeout) || !int.TryParse(idleTimeout, out timeout))
                {
                    timeout = 0;
                }
            }

            _byCommand = byCommand;
            _exePath = exePath;
            _timeoutSeconds = timeout;
            if (active && timeout > 0)
            {
                _logger.LogInformation($"screen saver watching: idle timeout {timeout}s, by command: {byCommand} {exePath}");
                _idleCheckTimer.Start();
            }
        }

        private void IdleCheckTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _idleCheckTimer.Stop();
            try
            {
                var lastInput = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
                if (!GetLastInputInfo(ref lastInput) || GetTickCount() - lastInput.dwTime < (uint)_timeoutSeconds * 1000 || _openedAfterInput == lastInput.dwTime)
                {
                    _idleCheckTimer.Start();
                    return;
                }

                if (_byCommand && !string.IsNullOrWhiteSpace(_exePath))
                {
                    foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_exePath)))
                    {
                        try { process.Kill(); } catch { }
                    }
                }

                _logger.LogInformation("screen saver: idle, opening signage");
                _openedAfterInput = lastInput.dwTime;
                Helpers.Helpers.OpenSignage(_appStaticsService, _lockService, _backupServerService, _layoutTemplateService, _queueService, _logger);
                if (_byCommand)
                {
                    Init(false);
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "screen saver idle check");
            }
            _idleCheckTimer.Start();
        }
    }
}

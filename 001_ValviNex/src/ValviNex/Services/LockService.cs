/*
 * Reopens the player after it has exited once it has been seen running. Also opens agent settings
 * when a fresh gotoagentsetting.flag file appears in the working directory. All work happens in
 * Timer_Elapsed on a two-second timer that the constructor creates but does not start; the first
 * Lock call runs the check once, and its finally block starts the timer. ProcessLocked becomes
 * true once a player process is seen and is not reset here. IgnoreLock suppresses the reopen while
 * true.
 */
using ValviNex.Models;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Timers;

namespace ValviNex.Services
{
    public class LockService
    {
        private readonly System.Timers.Timer _timer;
        private readonly AppStaticsService _appStaticsService;
        private readonly BackupServerService _backupServerService;
        private readonly LayoutTemplateService _layoutTemplateService;
        private readonly QueueService _queueService;
        private readonly ILogger<LockService> _logger;
        /// <summary>
        /// Once set, each tick that finds no player process and no flag file reopens the signage
        /// unless IgnoreLock is true.
        /// </summary>
        public bool ProcessLocked = false;
        public bool IgnoreLock { get; set; }
        public LockService(AppStaticsService appStaticsService, BackupServerService backupServerService, LayoutTemplateService layoutTemplateService, ILogger<LockService> logger, QueueService queueService)
        {
            IgnoreLock = false;
            _appStaticsService = appStaticsService;
            _backupServerService = backupServerService;
            _layoutTemplateService = layoutTemplateService;
            _logger = logger;
            _queueService = queueService;
            // Not started here; Lock starts it.
            _timer = new System.Timers.Timer(2000);
            _timer.Elapsed += Timer_Elapsed;
        }
        private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            // Stopped while working so that a slow OpenSignage cannot overlap the next tick; it is
            // always restarted at the end, also when the work throws.
            _timer.Stop();
            try
            {
                if (Process.GetProcessesByName("ValviNexPlayer").Length == 0 && Process.GetProcessesByName("ValviNexPlayer.scr").Length == 0)
                {
                    // The flag check comes first, so while the flag file exists the automatic
                    // reopen below is skipped on that tick.
                    if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "gotoagentsetting.flag")))
                    {
                        // Flags under 10 minutes old are acted on and older ones are deleted
                        // unused. A fresh flag found while the system is locked stays in place and
                        // is retried on later ticks until it ages out.
                        if ((DateTime.Now - File.GetCreationTime(Path.Combine(Directory.GetCurrentDirectory(), "gotoagentsetting.flag"))).TotalMinutes < 10)
                        {
                            if (!Program.IsSystemLocked)
                            {
                                try
                                {
                                    // Deleted before opening, so a slow or failing open does not
                                    // fire again on the next tick.
                                    File.Delete(Path.Combine(Directory.GetCurrentDirectory(), "gotoagentsetting.flag"));
                                    _logger.LogInformation("gotoagentsetting.flag found, about to open agent settings!");
                                    Helpers.Helpers.OpenSignage(_appStaticsService, null, _backupServerService, _layoutTemplateService, _queueService, _logger, true);
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError(ex, "open agent settings by flag error!");
                                }
                            }
                        }
                        else
                        {
                            File.Delete(Path.Combine(Directory.GetCurrentDirectory(), "gotoagentsetting.flag"));
                        }
                    }
                    else if (ProcessLocked && !IgnoreLock)
                    {
                        _logger.LogInformation("ValviNexPlayer Process NotFound");
                        Helpers.Helpers.OpenSignage(_appStaticsService, null, _backupServerService, _layoutTemplateService, _queueService, _logger, false);
                    }
                }
                else
                {
                    ProcessLocked = true;
                }
            }
            finally
            {
                _timer.Start();
            }
        }
        /// <summary>
        /// Runs the check right away on the calling thread, and the finally block in Timer_Elapsed
        /// then starts the timer, which begins periodic checking. Null arguments are acceptable
        /// because Timer_Elapsed never reads them.
        /// </summary>
        public void Lock()
        {
            _logger.LogInformation("ValviNexPlayer Locked!");
            Timer_Elapsed(null, null);
        }
    }
}

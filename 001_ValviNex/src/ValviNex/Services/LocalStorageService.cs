/*
 * Tracks file and URL downloads in memory, keeps a cached free-space figure for the C: drive, and
 * watches the player process. The constructor starts two timers. One refreshes FreeStorageStatus
 * every ten minutes and the other checks the player every ten seconds. Each download list keeps a
 * name or path at most once and has its own lock object. GetDownloadingStat also serves as the
 * player's check-in, because it resets the clock the health check measures against. After two
 * silent minutes with the player running and its flag file present, the signage is closed and the
 * lock service may reopen it.
 */
using ValviNex.Helpers;
using ValviNex.Models;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.IO;

namespace ValviNex.Services
{
    public class LocalStorageService
    {
        private readonly AppStaticsService _appStaticsService;
        private readonly ILogger<LocalStorageService> _logger;
        private readonly LockService _lockService;
        private readonly LayoutTemplateService _layoutTemplateService;
        private readonly BackupServerService _backupServerService;
        /// <summary>
        /// Guards Downloads; every read and write of that list below takes this lock. It is
        /// separate from _urlDownloadsLock, so the two lists never block each other.
        /// </summary>
        private readonly object _downloadsLock = new object();
        private readonly System.Timers.Timer _playerHealthCheckTimer;
        private readonly System.Timers.Timer _freeStorageCheckTimer;
        private readonly object _urlDownloadsLock = new object();
        public int BandwidthCap { get; set; }
        /// <summary>
        /// Bytes free on a ready drive whose name starts with C: in any case. It keeps its previous
        /// value, 0 at start, when no such drive is ready.
        /// </summary>
        public long FreeStorageStatus { get; set; }
        /// <summary>
        /// Holds at most one entry per file name, because every add first removes matching names;
        /// entries are either "downloading" or "failed".
        /// </summary>
        private List<DownloadItem> Downloads { get; set; } = [];
        private List<string> UrlDownloads { get; set; } = [];
        /// <summary>
        /// Reset by the health check while the player is not running and by GetDownloadingStat; the
        /// health check compares it against a two-minute limit.
        /// </summary>
        private DateTime _lastPlayerCheckingIn = DateTime.Now;
        private readonly string _playingFlagPath = @"C:\ValviNex\Player\playing.flag";
        public LocalStorageService(ILogger<LocalStorageService> logger, AppStaticsService appStaticsService, LockService lockService, LayoutTemplateService layoutTemplateService, BackupServerService backupServerService)
        {
            _logger = logger;
            _appStaticsService = appStaticsService;
            _lockService = lockService;
            _layoutTemplateService = layoutTemplateService;
            _backupServerService = backupServerService;
            // Health check every 10 seconds. System.Timers raises Elapsed on thread-pool threads,
            // so ticks can run alongside the other methods.
            _playerHealthCheckTimer = new System.Timers.Timer(10000);
            _playerHealthCheckTimer.Elapsed += _playerHealthCheckTimer_Elapsed;
            _playerHealthCheckTimer.Start();
            // 10 * 60 * 1000 ms = 10 minutes between free-space refreshes.
            _freeStorageCheckTimer = new System.Timers.Timer(10 * 60 * 1000);
            _freeStorageCheckTimer.Elapsed += _freeStorageCheckTimer_Elapsed;
            _freeStorageCheckTimer.Start();
            // Takes a first reading now, so FreeStorageStatus is set before the first ten-minute
            // tick.
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            foreach (DriveInfo d in allDrives)
            {
                if (d.IsReady && d.Name.ToLower().StartsWith("c:"))
                {
                    FreeStorageStatus = d.AvailableFreeSpace;
                }
            }
        }

        private void _freeStorageCheckTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            foreach (DriveInfo d in allDrives)
            {
                if (d.IsReady && d.Name.ToLower().StartsWith("c:"))
                {
                    FreeStorageStatus = d.AvailableFreeSpace;
                }
            }
        }

        /// <summary>
        /// Declared async void so it can await the pause between closing the signage and clearing
        /// IgnoreLock.
        /// </summary>
        private async void _playerHealthCheckTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // If the player is not running or its playing flag is missing, there is nothing to
            // watch. The clock is reset so that a later stall is measured from now rather than
            // from an old time.
            if (!File.Exists(_playingFlagPath) || (Process.GetProcessesByName("ValviNexPlayer").Length == 0 && Process.GetProcessesByName("ValviNexPlayer.scr").Length == 0))
            {
                _lastPlayerCheckingIn = DateTime.Now;
                return;
            }
            // Example: with the last check-in at t, a tick at t + 2 min 5 s passes this test; any
            // GetDownloadingStat call in between pushes the limit forward.
            if (_lastPlayerCheckingIn.AddMinutes(2) < DateTime.Now)
            {
                if (Process.GetProcessesByName("ValviNexPlayer").Length != 0 || Process.GetProcessesByName("ValviNexPlayer.scr").Length != 0)
                {
                    // Reset first so the following ticks wait another two minutes instead of
                    // restarting again every ten seconds.
                    _lastPlayerCheckingIn = DateTime.Now;
                    if (File.Exists(_playingFlagPath))
                    {
                        _logger.LogError("ValviNexPlayer health check triggered restarting player");
                        Helpers.Helpers.CloseSignage(_appStaticsService, _lockService, _logger);
                        // The pause comes before clearing IgnoreLock. Once it is cleared,
                        // LockService may reopen the signage on its next tick if ProcessLocked is
                        // set.
                        await Task.Delay(3000);
                        _lockService.IgnoreLock = false;
                    }
                }
            }
        }

        public void Initialize()
        {
            // Both folders are resolved against the process's current working directory.
            string storagePath = Path.Combine(Directory.GetCurrentDirectory(), "UserData", "Storage");
            if (!Directory.Exists(storagePath))
            {
                Directory.CreateDirectory(storagePath);
            }
            // Blocks the calling thread until the background size count finishes; the size is
            // taken before any deletion below.
            long storageSize = GetDirectorySizeAsync(storagePath).GetAwaiter().GetResult();

            string livePanelPath = Path.Combine(Directory.GetCurrentDirectory(), "UserData", "RalrotecLivePanel");
            if (!Directory.Exists(livePanelPath))
            {
                Directory.CreateDirectory(livePanelPath);
            }
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            foreach (DriveInfo d in allDrives)
            {
                if (d.IsReady && d.Name.ToLower().StartsWith("c:"))
                {
                    FreeStorageStatus = d.AvailableFreeSpace;
                    if (d.AvailableFreeSpace < 5000000000) // less than 5 GB => delete storage and live panel folder
                    {
                        // Errors are ignored; if a delete throws, the recreate after it does not
                        // run for that folder.
                        try
                        {
                            // Logged before the size check, so it also appears when only the live
                            // panel folder is cleared.
                            _logger.LogInformation($"storage directory removed due to low free space");
                            // Example: 3 GB free and a 200 MB storage folder keeps storage, as it
                            // is under 500,000,000 bytes, but the live panel folder is still
                            // emptied and recreated.
                            if (storageSize > 500000000)
                            {
                                Directory.Delete(storagePath, true);
                                Directory.CreateDirectory(storagePath);
                            }
                            Directory.Delete(livePanelPath, true);
                            Directory.CreateDirectory(livePanelPath);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starting a download for a name already listed, even as failed, replaces the old entry
        /// with a fresh downloading one.
        /// </summary>
        public void AddDownload(string fileName, long size)
        {
            lock (_downloadsLock)
            {
                Downloads.RemoveAll(d => d.FileName == fileName);
                Downloads.Add(new DownloadItem()
                {
                    FileName = fileName,
                    Size = size,
                    Status = "downloading"
                });
            }
        }

        /// <summary>
        /// Uses the same replace-then-add pattern as AddDownload, so a path appears at most once.
        /// </summary>
        public void AddUrlDownload(string path)
        {
            lock (_urlDownloadsLock)
            {
                UrlDownloads.RemoveAll(f => f == path);
                UrlDownloads.Add(path);
            }
        }

        /// <summary>
        /// Completed downloads are removed rather than marked, so they leave no entry. Free space
        /// is re-read afterwards.
        /// </summary>
        public void DownloadCompleted(string fileName)
        {
            lock (_downloadsLock)
            {
                Downloads.RemoveAll(d => d.FileName == fileName);
            }
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            foreach (DriveInfo d in allDrives)
            {
                if (d.IsReady && d.Name.ToLower().StartsWith("c:"))
                {
                    FreeStorageStatus = d.AvailableFreeSpace;
                }
            }
        }

        public void UrlDownloadCompleted(string path)
        {
            lock (_urlDownloadsLock)
            {
                UrlDownloads.RemoveAll(d => d == path);
            }
        }

        /// <summary>
        /// Failed entries stay in the list and count in GetDownloadingStat's failed total until the
        /// same name is added again or completed.
        /// </summary>
        public void DownloadFailed(string fileName, long size)
        {
            lock (_downloadsLock)
            {
                Downloads.RemoveAll(d => d.FileName == fileName);
                Downloads.Add(new DownloadItem()
                {
                    FileName = fileName,
                    Size = size,
                    Status = "failed"
                });
            }
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            foreach (DriveInfo d in allDrives)
            {
                if (d.IsReady && d.Name.ToLower().StartsWith("c:"))
                {
                    FreeStorageStatus = d.AvailableFreeSpace;
                }
            }
        }

        /// <summary>
        /// Returns false for a name whose only entry is failed.
        /// </summary>
        public bool IsDownloading(string fileName)
        {
            lock (_downloadsLock)
            {
                return Downloads.Any(d => d.FileName == fileName && d.Status == "downloading");
            }
        }
        public bool IsUrlDownloading(string path)
        {
            lock (_urlDownloadsLock)
            {
                return UrlDownloads.Any(d => d == path);
            }
        }

        /// <summary>
        /// True if any entry is still downloading; failed entries are ignored.
        /// </summary>
        public bool IsDownloading()
        {
            lock (_downloadsLock)
            {
                return Downloads.Any(d => d.Status == "downloading");
            }
        }

        /// <summary>
        /// Example: A downloading 100 bytes, B downloading 300 and C failed at 50 gives (2, 400,
        /// 1).
        /// </summary>
        public (int downloadingCount, long downloadingSize, int failedCount) GetDownloadingStat()
        {
            // Calling this counts as a player check-in for the health check and moves its
            // two-minute limit forward.
            _lastPlayerCheckingIn = DateTime.Now;
            int downloadingCount = 0;
            long downloadingSize = 0;
            int failedCount = 0;
            lock (_downloadsLock)
            {
                downloadingCount = Downloads.Count(d => d.Status == "downloading");
                failedCount = Downloads.Count(d => d.Status == "failed");
                downloadingSize = Downloads.Where(d => d.Status == "downloading").Select(d => d.Size).Sum();
            }
            return (downloadingCount, downloadingSize, failedCount);
        }
        public static async Task<long> GetDirectorySizeAsync(string path)
        {
            // The walk runs on the thread pool; Initialize waits on it synchronously.
            return await Task.Run(() =>
            {
                try
                {
                    // Files are summed lazily while they are enumerated, so an exception raised by
                    // the enumeration itself discards the partial total.
                    return Directory
                        .EnumerateFiles(path, "*", SearchOption.AllDirectories)
                        .Sum(file =>
                        {
                            try
                            {
                                return new FileInfo(file).Length;
                            }
                            catch (UnauthorizedAccessException)
                            {
                                return 0L; // Skip inaccessible files
                            }
                            catch (IOException)
                            {
                                return 0L; // Skip files that can't be accessed
                            }
                        });
                }
                catch (UnauthorizedAccessException)
                {
                    // A directory-level error makes the whole result 0, not the sum so far. Other
                    // enumeration exceptions, such as IOException, are not caught here and surface
                    // through the task.
                    return 0L; // Skip inaccessible directories
                }
                catch (DirectoryNotFoundException)
                {
                    return 0L; // Handle directory deletion mid-process
                }
            });
        }

    }
}

/*
 * Keeps a local signage panel package in step with the server. An hourly timer fetches a JSON
 * manifest that names the current package file and its URL. When that name differs from the one
 * recorded in info.json, the package is downloaded into Temp (resuming partial downloads), checked
 * against a CRC carried in its name, moved to Archive, extracted, and copied into Active.
 * Initialize must run first, because it resolves the server URL, loads the recorded name and
 * starts the timer. Busy flags, the global Program.UpdateInProgress and a static semaphore keep
 * checks, installs and info.json writes from overlapping.
 */
using ValviNex.Helpers;
using Flurl;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace ValviNex.Services
{
    /// <summary>
    /// The busy flags guard only this instance, while the lock on info.json is static and shared by
    /// all instances.
    /// </summary>
    public class SignagePanelUpdateService
    {
        /// <summary>
        /// Ticks once an hour after Initialize starts it. A forced proxy-only check restarts it, so
        /// the next regular check is a full hour later.
        /// </summary>
        private readonly System.Timers.Timer _panelUpdateCheck;

        private readonly System.Net.Http.IHttpClientFactory _httpClientFactory;
        private readonly Microsoft.Extensions.Logging.ILogger<SignagePanelUpdateService> _logger;
        /// <summary>
        /// Base address for the manifest request, set by Initialize with a trailing slash. It stays
        /// null until Initialize finds a valid server URL.
        /// </summary>
        private string _serverUrl;

        private readonly AppStaticsService _appStaticsService;
        private readonly BackupServerService _backupServerService;

        /// <summary>
        /// The four locations sit under a SignagePanel folder in the current directory as of
        /// construction. info.json records the active package, Temp holds partial downloads,
        /// Archive holds verified packages and their extraction, and Active holds the installed
        /// panel.
        /// </summary>
        private readonly string _panelInfoPath;
        private readonly string _tempPath;
        private readonly string _activePath;
        private readonly string _archivePath;

        private readonly LocalStorageService _localStorageService;

        /// <summary>
        /// True from the start of a download until it finishes or fails. UpdateCheck returns early
        /// while this flag or the activation flag is set.
        /// </summary>
        private bool _isInitiatingNewUpdate;
        /// <summary>
        /// True while a package is extracted and copied into Active. InitiateNewUpdateAsync refuses
        /// to start while it is set.
        /// </summary>
        private bool _isActivatingNewUpdate;

        private readonly LockService _lockService;

        /// <summary>
        /// In-memory mirror of info.json. fileName is the last activated package file name, empty
        /// when none, and updateDate is its activation time. Initialize replaces it wholesale when
        /// it loads the file.
        /// </summary>
        private Dictionary<string, string> _panelInfoDic = new Dictionary<string, string>();

        /// <summary>
        /// The player counts as playing only when its process runs and this flag file exists. Only
        /// then is it closed before Active is replaced and reopened afterwards.
        /// </summary>
        private readonly string _playingFlagPath = @"C:\ValviNex\Player\playing.flag";

        private readonly LayoutTemplateService _layoutTemplateService;

        private readonly SharedAssetsService _sharedAssetsService;
        private readonly QueueService _queueService;

        /// <summary>
        /// Set for the duration of UpdateCheck, so overlapping timer ticks or callers return at
        /// once.
        /// </summary>
        public bool CheckingUpdate { get; private set; }

        public SignagePanelUpdateService(System.Net.Http.IHttpClientFactory httpClientFactory,
            Microsoft.Extensions.Logging.ILogger<SignagePanelUpdateService> logger,
            AppStaticsService appStaticsService, BackupServerService backupServerService, 
            LocalStorageService localStorageService, LockService lockService, LayoutTemplateService layoutTemplateService,
            SharedAssetsService sharedAssetsService, QueueService queueService)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            _appStaticsService = appStaticsService;
            _backupServerService = backupServerService;
            _localStorageService = localStorageService;
            _lockService = lockService;
            _layoutTemplateService = layoutTemplateService;
            _sharedAssetsService = sharedAssetsService;
            _queueService = queueService;

            _panelUpdateCheck = new System.Timers.Timer();
            // 3600 * 1000 ms is one hour.
            _panelUpdateCheck.Interval = 3600 * 1000;
            _panelUpdateCheck.Elapsed += _panelUpdateCheck_Elapsed;

            _panelInfoPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "SignagePanel", "info.json");
            _tempPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "SignagePanel", "Temp");
            _activePath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "SignagePanel", "Active");
            _archivePath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "SignagePanel", "Archive");
        }
        /// <summary>
        /// Static, so writes to info.json are serialised across all instances. UpdateInfoFileAsync
        /// releases it on every exit path, including its catch.
        /// </summary>
        static readonly SemaphoreSlim InfoFileLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Stops the timer, resolves the server URL, loads info.json, runs one check immediately,
        /// then starts the hourly timer. It returns without starting the timer when no valid server
        /// URL is configured or info.json lacks a fileName key. Being async void, it cannot be
        /// awaited by callers.
        /// </summary>
        public async void Initialize()
        {
            _panelUpdateCheck.Stop();

            // serverUrl must be present, non-blank and a valid URL according to Flurl; otherwise
            // nothing is scheduled.
            if (!_appStaticsService.AppStates.ContainsKey("serverUrl") ||
               string.IsNullOrWhiteSpace(_appStaticsService.AppStates["serverUrl"]) ||
               !Url.IsValid(_appStaticsService.AppStates["serverUrl"]))
                return;

            _serverUrl = _appStaticsService.AppStates["serverUrl"];
            // In backup mode the backup server replaces the configured one for the manifest
            // request.
            if (_backupServerService.BackupMode)
                _serverUrl = _backupServerService.BackupServerUrl;
            if (!_serverUrl.EndsWith("/"))
                _serverUrl += "/";

            if (!System.IO.File.Exists(_panelInfoPath))
            {
                // On the first run the SignagePanel folder does not exist yet.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_panelInfoPath));
                // An empty fileName never equals the server's name, so the first check downloads
                // and installs the server package.
                _panelInfoDic["fileName"] = "";
                await UpdateInfoFileAsync();
            }

            var fileContent = await System.IO.File.ReadAllTextAsync(_panelInfoPath);
            // A blank file is rewritten with an empty fileName and read back, so the parse below
            // sees a valid object.
            if (string.IsNullOrWhiteSpace(fileContent))
            {
                _panelInfoDic["fileName"] = "";
                await UpdateInfoFileAsync();
                fileContent = await System.IO.File.ReadAllTextAsync(_panelInfoPath);
            }

            try
            {
                _panelInfoDic = JsonConvert.DeserializeObject<Dictionary<string, string>>(fileContent);
                // A parsed but empty object, or one without fileName, leaves the service idle: no
                // check runs and the timer is not started.
                if (_panelInfoDic is null || _panelInfoDic.Count == 0 || !_panelInfoDic.ContainsKey("fileName"))
                {
                    _logger.LogError("info.json empty");
                    return;
                }
            }
            catch
            {
                _logger.LogError("info.json deserialize error");
                // As for an empty file: no package is known, so the next check installs the server's.
                _panelInfoDic["fileName"] = "";
            }

            // Runs the first check at once instead of waiting an hour for the first tick.
            _panelUpdateCheck_Elapsed(null, null);
            _panelUpdateCheck.Start();
        }

        /// <summary>
        /// Runs on a thread pool thread and only forwards to UpdateCheck. Ticks that arrive while a
        /// check is running are dropped by UpdateCheck's own guard.
        /// </summary>
        private async void _panelUpdateCheck_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            await UpdateCheck();
        }

        /// <summary>
        /// Fetches the server manifest and starts an install when its fileName differs from the
        /// recorded one. With onlyUpdateProxySharedFolder the install runs even for the same name,
        /// and activation then stops after refreshing the shared assets. Exceptions are logged, and
        /// CheckingUpdate is cleared on every path.
        /// </summary>
        public async Task UpdateCheck(bool onlyUpdateProxySharedFolder = false)
        {
            // InitiateNewUpdateAsync sets Program.UpdateInProgress for the length of an install,
            // so no check starts during one.
            if (CheckingUpdate || Program.UpdateInProgress)
                return;
            CheckingUpdate = true;

            if (onlyUpdateProxySharedFolder)
            {
                // Restarting resets the hourly countdown, so a regular check does not follow soon
                // after this forced one.
                _panelUpdateCheck.Stop();
                _panelUpdateCheck.Start();
            }

            // Each early return clears CheckingUpdate so that later checks are not blocked.
            if (_isActivatingNewUpdate || _isInitiatingNewUpdate)
            {
                CheckingUpdate = false;
                return;
            }

            var client = _httpClientFactory.CreateClient("AgentClient");
            client.Timeout = TimeSpan.FromMilliseconds(30000);
            try
            {
                client.BaseAddress = new Uri(_serverUrl);
                // The manifest path is resolved against the trailing-slash base set in Initialize;
                // the request gives up after 30 seconds.
                var response = await client.GetAsync($"ValviNex/panel.ralrotec.live.json");

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    _logger.LogError("panel.ralrotec.live.json not found");
                    CheckingUpdate = false;
                    return;
                }

                var serverPanelInfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(await response.Content.ReadAsStringAsync());
                // Both url and fileName must be present; any other keys are ignored.
                if (!(serverPanelInfo.ContainsKey("url") && serverPanelInfo.ContainsKey("fileName")))
                {
                    _logger.LogError("panel.ralrotec.live.json not valid");
                    CheckingUpdate = false;
                    return;
                }

                // A matching name means the package is already active, so nothing is downloaded.
                if (_panelInfoDic["fileName"] == serverPanelInfo["fileName"] && !onlyUpdateProxySharedFolder)
                {
                    CheckingUpdate = false;
                    return;
                }

                await InitiateNewUpdateAsync(serverPanelInfo["url"], serverPanelInfo["fileName"], onlyUpdateProxySharedFolder);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "panel.ralrotec.live.json get erorr");
            }

            CheckingUpdate = false;
        }

        /// <summary>
        /// Gets the named package into Archive, either by reusing a verified copy or by downloading
        /// it, then activates it. The first two returns leave the flags untouched. Every later
        /// return clears _isInitiatingNewUpdate and Program.UpdateInProgress so that future checks
        /// can run.
        /// </summary>
        private async Task InitiateNewUpdateAsync(string url, string fileName, bool onlyUpdateProxySharedFolder = false)
        {
            // The shared panel update area is cleared first. If that fails, nothing else happens.
            var clearShared = await _sharedAssetsService.ClearSharedPanelUpdateAsync();
            if (!clearShared)
            {
                return;
            }

            if (_isActivatingNewUpdate)
                return;

            _isInitiatingNewUpdate = true;
            Program.UpdateInProgress = true;

            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(fileName))
            {
                _isInitiatingNewUpdate = false;
                Program.UpdateInProgress = false;
                return;
            }

            // fileName comes from the server and is joined to the Temp and Archive paths, so it
            // must be a bare file name.
            if (!IsPlainFileName(fileName))
            {
                _logger.LogError("panel.ralrotec.live.json fileName not valid");
                _isInitiatingNewUpdate = false;
                Program.UpdateInProgress = false;
                return;
            }

            // A download of the same file already registered with the local storage service is
            // left to finish.
            if (_localStorageService.IsDownloading(fileName))
            {
                _isInitiatingNewUpdate = false;
                Program.UpdateInProgress = false;
                return;
            }

            if (!System.IO.Directory.Exists(_tempPath))
            {
                System.IO.Directory.CreateDirectory(_tempPath);
            }

            if (!System.IO.Directory.Exists(_archivePath))
            {
                System.IO.Directory.CreateDirectory(_archivePath);
            }

            // remove temp files of other packages
            foreach (var tempFile in System.IO.Directory.GetFiles(_tempPath, "panel.ralrotec.live*"))
            {
                // Only the temp file of the current package is kept, so its partial download can
                // resume. Files that cannot be deleted are logged and skipped.
                if (System.IO.Path.GetFileName(tempFile) != fileName)
                {
                    try
                    {
                        System.IO.File.Delete(tempFile);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "error in deleting temp file");
                    }
                }
            }

            var tmpFilePath = System.IO.Path.Combine(_tempPath, fileName);
            var filePath = System.IO.Path.Combine(_archivePath, fileName);

            // A temp file means an earlier download did not finish. An empty one is dropped so the
            // download starts from byte 0, and any archived copy is deleted so the partial temp
            // file decides what happens next. Errors here are ignored.
            if (System.IO.File.Exists(tmpFilePath))
            {
                var tmpLength = new System.IO.FileInfo(tmpFilePath).Length;
                try
                {
                    if (tmpLength == 0)
                        System.IO.File.Delete(tmpFilePath);
                    if (System.IO.File.Exists(filePath))
                        System.IO.File.Delete(filePath);
                }
                catch { }
            }

            // check if exist and crc correct
            if (System.IO.File.Exists(filePath))
            {
                // A copy already in Archive that passes the CRC check is activated without
                // downloading.
                var hashMatches = await CheckFileHashAsync(filePath);
                if (hashMatches)
                {
                    await ActivateNewUpdateAsync(filePath, onlyUpdateProxySharedFolder);
                    _isInitiatingNewUpdate = false;
                    Program.UpdateInProgress = false;
                    return;
                }

                // bad crc so delete file and download again
                try
                {
                    // A copy that fails the check is removed before downloading again. If it
                    // cannot be removed, the install stops and a later check retries.
                    System.IO.File.Delete(filePath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "error in deleting file " + filePath);
                    _isInitiatingNewUpdate = false;
                    Program.UpdateInProgress = false;
                    return;
                }
            }

            var rnd = new Random();
            // With a bandwidth cap, a random wait of 50 to 349 ms, then polling every 100 ms until
            // no download is running, keeps this download from overlapping others.
            if (_localStorageService.BandwidthCap is not 0)
            {
                await Task.Delay(rnd.Next(50, 350));
                while (_localStorageService.IsDownloading())
                {
                    await Task.Delay(100);
                }
            }
            // Registers the download with size 0. DownloadFileAsync registers it again with the
            // size from the response headers.
            _localStorageService.AddDownload(fileName, 0);
            _logger.LogInformation($"DownloadSignagePanelFileAsync: download added " + fileName);

            var downloadTryCount = 0;
            bool downloadSucceeded = false;
            string contentType = "";
            // Up to three attempts, with a 7 second wait after each failure, including the last.
            // Each attempt resumes from whatever the temp file already holds.
            while (downloadTryCount < 3)
            {
                downloadTryCount++;
                _logger.LogInformation($"DownloadSignageFileAsync: downloadTryCount {downloadTryCount} {fileName}");
                var successAndContentType = await DownloadFileAsync(url, fileName, tmpFilePath, filePath);
                downloadSucceeded = successAndContentType.Item1;
                contentType = successAndContentType.Item2;
                if (downloadSucceeded)
                    break;
                await Task.Delay(7000);
            }
            // After three failures the download is marked failed and nothing is activated. The
            // next hourly check starts over.
            if (!downloadSucceeded)
            {
                _localStorageService.DownloadFailed(fileName, 0);
                _logger.LogInformation($"DownloadSignageFileAsync: download failed " + fileName);
                _isInitiatingNewUpdate = false;
                Program.UpdateInProgress = false;
                return;
            }
            _localStorageService.DownloadCompleted(fileName);
            await ActivateNewUpdateAsync(filePath, onlyUpdateProxySharedFolder);

            _isInitiatingNewUpdate = false;
            Program.UpdateInProgress = false;
        }


        /// <summary>
        /// Accepts only a name without directory parts or invalid file name characters. For
        /// example, ../x.zip fails because GetFileName returns x.zip, and . and .. are rejected
        /// explicitly.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return name == System.IO.Path.GetFileName(name)
                && name != "." && name != ".."
                && name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Downloads url into tmpFilePath, resuming with an HTTP Range request when the temp file
        /// already holds bytes. It then moves the complete file to filePath and checks its CRC.
        /// Returns whether all of this succeeded, plus the response content type when one was sent.
        /// </summary>
        private async Task<Tuple<bool, string>> DownloadFileAsync(string url, string filename, string tmpFilePath, string filePath)
        {
            long existingLength = 0;
            // Repeats the caller's cleanup, because a retry may find a temp file left by the
            // previous attempt.
            if (System.IO.File.Exists(tmpFilePath))
            {
                existingLength = new System.IO.FileInfo(tmpFilePath).Length;
                try
                {
                    if (existingLength == 0)
                    {
                        System.IO.File.Delete(tmpFilePath);
                        _logger.LogError($"DownloadSignagePanelFileAsync: tmpFilePath zero length deleted");
                    }
                    if (System.IO.File.Exists(filePath))
                        System.IO.File.Delete(filePath);
                }
                catch { }
            }
            try
            {
                var client = _httpClientFactory.CreateClient("AgentClient");
                client.Timeout = TimeSpan.FromMilliseconds(60000);
                // Identity encoding keeps the stored bytes equal to the transferred bytes. File
                // length can then be compared with Content-Length and Content-Range, and a resume
                // offset refers to the raw file.
                client.DefaultRequestHeaders.Remove("accept-encoding");
                client.DefaultRequestHeaders.TryAddWithoutValidation("accept-encoding", "identity");
                // Example: 4,000 bytes already in Temp send Range: bytes=4000-, asking only for
                // the rest.
                if (existingLength is not 0)
                    client.DefaultRequestHeaders.Range = new System.Net.Http.Headers.RangeHeaderValue(existingLength, null);

                // do the downloading
                using var response = await client.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
                // Reports this response's content length to the local storage service, or 0 when
                // the header is absent. For a ranged reply this is only the remaining part.
                _localStorageService.AddDownload(filename, response.Content.Headers.ContentLength ?? 0);
                var stream = await response.Content.ReadAsStreamAsync();

                // Any archived copy is removed before writing, so filePath exists only after a
                // complete download.
                if (System.IO.File.Exists(filePath))
                    System.IO.File.Delete(filePath);

                if (response.IsSuccessStatusCode)
                {
                    // Append mode adds the received bytes after the resumed part, or creates the
                    // temp file when there is none.
                    using (var fs = new FileStream(tmpFilePath, FileMode.Append))
                        await stream.CopyToAsync(fs);
                    try
                    {
                        stream.Close();
                        stream.Dispose();
                    }
                    catch { }


                    if (System.IO.File.Exists(tmpFilePath))
                    {
                        // A ranged reply starting after byte 0 is judged against the total length
                        // in Content-Range. Any other reply is judged against Content-Length.
                        var tmpLength = new System.IO.FileInfo(tmpFilePath).Length;
                        // if new range is not 0-
                        if (response.Content.Headers.ContentRange is not null && response.Content.Headers.ContentRange.HasRange && response.Content.Headers.ContentRange.From != 0 && response.Content.Headers.ContentRange.From is not null && response.Content.Headers.ContentRange.HasLength)
                        {
                            // Example: 4,000 resumed bytes plus a reply with Content-Range
                            // 4000-9999/10000 leave 10,000 bytes in Temp. That equals the total,
                            // so the file moves to Archive.
                            if (tmpLength == response.Content.Headers.ContentRange.Length)
                            {
                                System.IO.File.Copy(tmpFilePath, filePath, true);
                                System.IO.File.Delete(tmpFilePath);
                                _logger.LogInformation($"DownloadSignagePanelFileAsync: range download success {tmpLength} {response.Content.Headers.ContentRange.Length}");
                            }
                            else
                            {
                                // A temp file longer than the total cannot be repaired and is
                                // deleted. A shorter one is kept for the next attempt to resume.
                                if (tmpLength > response.Content.Headers.ContentRange.Length)
                                {
                                    System.IO.File.Delete(tmpFilePath);
                                    _logger.LogError($"DownloadSignagePanelFileAsync: tmpFilePath length > response.Content.Headers.ContentRange.Length {tmpLength} {response.Content.Headers.ContentRange.Length}");
                                }
                                _logger.LogError($"DownloadSignagePanelFileAsync: tmpFilePath length < response.Content.Headers.ContentRange.Length {tmpLength} {response.Content.Headers.ContentRange.Length}");
                                return new Tuple<bool, string>(false, null);
                            }
                        }
                        else
                        {
                            // Example: if the server ignores the Range header and sends the whole
                            // 10,000-byte file with status 200, the temp file holds 14,000 bytes.
                            // That exceeds Content-Length, so the file is deleted and the next
                            // attempt downloads from scratch.
                            if (tmpLength != response.Content.Headers.ContentLength)
                            {
                                if (tmpLength > response.Content.Headers.ContentLength)
                                {
                                    System.IO.File.Delete(tmpFilePath);
                                    _logger.LogError($"DownloadSignagePanelFileAsync: tmpFilePath length > response.Content.Headers.ContentLength {tmpLength} {response.Content.Headers.ContentLength}");
                                }
                                _logger.LogError($"DownloadSignagePanelFileAsync: tmpFilePath length < response.Content.Headers.ContentLength {tmpLength} {response.Content.Headers.ContentLength}");
                                return new Tuple<bool, string>(false, null);
                            }

                            // Copy then delete moves the finished file into Archive, overwriting
                            // any copy there.
                            System.IO.File.Copy(tmpFilePath, filePath, true);
                            System.IO.File.Delete(tmpFilePath);
                            _logger.LogInformation($"DownloadSignagePanelFileAsync: download success");
                        }
                    }
                    else
                    {
                        _logger.LogError($"DownloadSignagePanelFileAsync: tmpFilePath doesn't exist");
                        return new Tuple<bool, string>(false, null);
                    }
                    string contentType = null;
                    if (response.Content.Headers.ContentType is not null)
                    {
                        contentType = response.Content.Headers.ContentType.ToString();
                    }
                    // A CRC mismatch reports failure but leaves the file in Archive. A later
                    // attempt deletes it before downloading again.
                    var hashMatches = await CheckFileHashAsync(filePath);
                    if (!hashMatches)
                    {
                        _logger.LogError($"crc doesn't match");
                        return new Tuple<bool, string>(false, contentType);
                    }
                    return new Tuple<bool, string>(true, contentType);
                }
                else
                {
                    // Status 416 means the resume offset does not fit the server's file, for
                    // example when the temp file is already as long as the file. Deleting it lets
                    // the next attempt start from byte 0.
                    if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && System.IO.File.Exists(tmpFilePath))
                    {
                        try
                        {
                            System.IO.File.Delete(tmpFilePath);
                        }
                        catch (Exception ex) 
                        {
                            _logger.LogError(ex, "cannot delete: " + tmpFilePath);
                        }
                    }
                    _logger.LogError($"DownloadSignagePanelFileAsync: response not succeeded - {response.StatusCode} -  {url}");
                    return new Tuple<bool, string>(false, null);
                }
            }
            catch (Exception ex)
            {
                // On exceptions only the archived copy is removed. The temp file is kept so the
                // next attempt can resume.
                try
                {
                    if (System.IO.File.Exists(filePath))
                        System.IO.File.Delete(filePath);
                }
                catch { }
                _logger.LogError(ex, "DownloadSignagePanelFileAsync Failed: " + url);
                return new Tuple<bool, string>(false, null);
            }
        }

        /// <summary>
        /// Publishes the package to the shared assets, then stops if only that was requested.
        /// Otherwise it extracts the package in Archive, closes the player if it is playing,
        /// replaces Active with the package folder and records the new name. It then removes the
        /// extraction and the archive file and reopens the player. Exceptions are logged, and the
        /// activation flag is cleared afterwards.
        /// </summary>
        private async Task ActivateNewUpdateAsync(string filePath, bool onlyUpdateProxySharedFolder = false)
        {
            var createShared = await _sharedAssetsService.CreateSharedPanelUpdateAsync(filePath);
            // If the shared copy cannot be created, the installed panel and info.json stay as they
            // are, so a later check tries again.
            if (!createShared)
            {
                return;
            }

            if (onlyUpdateProxySharedFolder)
                return;

            _isActivatingNewUpdate = true;
            try
            {
                if (!System.IO.File.Exists(filePath))
                {
                    _isActivatingNewUpdate = false;
                    return;
                }

                // The temp copy is no longer needed once the verified file is in Archive.
                if (System.IO.File.Exists(System.IO.Path.Combine(_tempPath, System.IO.Path.GetFileName(filePath))))
                {
                    try
                    {
                        System.IO.File.Delete(System.IO.Path.Combine(_tempPath, System.IO.Path.GetFileName(filePath)));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "error in deleting temp file " + filePath);
                    }
                }

                // A leftover extraction is removed so that files from an older package cannot mix
                // into the new one.
                if (Directory.Exists(System.IO.Path.Combine(_archivePath, "panel.ralrotec.live")))
                {
                    System.IO.Directory.Delete(System.IO.Path.Combine(_archivePath, "panel.ralrotec.live"), true);
                }
                // SharpCompress detects the archive format. Directory entries are skipped, and
                // ExtractFullPath keeps each file's relative path under Archive.
                using (var archive = ArchiveFactory.Open(filePath))
                {
                    var reader = archive.ExtractAllEntries();
                    while (reader.MoveToNextEntry())
                    {
                        if (!reader.Entry.IsDirectory)
                        {
                            reader.WriteEntryToDirectory(_archivePath, new ExtractionOptions()
                            {
                                Overwrite = true,
                                ExtractFullPath = true
                            });
                        }
                    }
                }

                // Either process name counts, but only together with the playing flag file.
                var playing = (Process.GetProcessesByName("ValviNexPlayer").Length > 0
                    || Process.GetProcessesByName("ValviNexPlayer.scr").Length > 0)
                    && System.IO.File.Exists(_playingFlagPath);
                if (playing)
                {
                    Helpers.Helpers.CloseSignage(_appStaticsService, _lockService, _logger);
                }
                // Active is deleted so that no files of the previous package remain. A failed
                // delete is logged, and the copy goes ahead over what is left.
                if (System.IO.Directory.Exists(_activePath) is true)
                {
                    try
                    {
                        System.IO.Directory.Delete(_activePath, true);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "error in deleting active file " + filePath);
                    }
                }
                // Without the expected top-level folder, Active gets no new files and info.json
                // keeps the old name. The names then still differ, and a later check reinstalls.
                if (!System.IO.Directory.Exists(System.IO.Path.Combine(_archivePath, "panel.ralrotec.live")))
                {
                    _logger.LogError($"panel.ralrotec.live folder in archive not found");
                }
                else
                {
                    Helpers.Helpers.CopyDirectory(System.IO.Path.Combine(_archivePath, "panel.ralrotec.live"), _activePath, true);
                    // The recorded name is the archive file name, which UpdateCheck compares with
                    // the manifest's fileName. The date uses the invariant culture.
                    _panelInfoDic["fileName"] = System.IO.Path.GetFileName(filePath);
                    _panelInfoDic["updateDate"] = DateTime.Now.ToString(CultureInfo.InvariantCulture);
                    await UpdateInfoFileAsync();
                }

                try
                {
                    // Both the extraction and the downloaded archive are removed after the
                    // install, so a reinstall needs a fresh download.
                    System.IO.Directory.Delete(System.IO.Path.Combine(_archivePath, "panel.ralrotec.live"), true);
                    System.IO.File.Delete(filePath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "error in deleting " + filePath);
                }
                // The player is reopened only if this method closed it.
                if (playing)
                    Helpers.Helpers.OpenSignage(_appStaticsService, _lockService, _backupServerService, _layoutTemplateService, _queueService, _logger, false);
                _logger.LogInformation("activating " + filePath + " successful.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ActivateNewUpdateAsync " + filePath + " not successful.");
            }
            _isActivatingNewUpdate = false;
        }

        /// <summary>
        /// Writes _panelInfoDic to info.json in three steps. It writes info_tmp.json, reads it back
        /// to confirm it starts a JSON object, then swaps it in with File.Replace, which keeps the
        /// previous info.json as info_bck.json. When info.json does not exist yet, the temp file is
        /// copied instead. Returns false without touching info.json when the dictionary is empty or
        /// any step fails.
        /// </summary>
        private async Task<bool> UpdateInfoFileAsync()
        {
            await InfoFileLock.WaitAsync();
            var backupFilePath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "SignagePanel", "info_bck.json");
            var temFilePath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "SignagePanel", "info_tmp.json");
            var infoFilePath = System.IO.Path.Combine(_panelInfoPath);

            try
            {
                // An empty dictionary is never written, so info.json is never replaced by an empty
                // object.
                if (_panelInfoDic is null || _panelInfoDic.Count == 0)
                {
                    InfoFileLock.Release();
                    return false;
                }
                var JSONString = JsonConvert.SerializeObject(_panelInfoDic);
                if (string.IsNullOrWhiteSpace(JSONString) || !JSONString.StartsWith("{"))
                {
                    InfoFileLock.Release();
                    return false;
                }
                // bck tmp config
                if (System.IO.File.Exists(temFilePath))
                    System.IO.File.Delete(temFilePath);

                // FileShare.None keeps other processes out during the write. SetLength(0) drops
                // any old content.
                using (var fs = System.IO.File.Open(temFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                using (var sw = new StreamWriter(fs))
                {
                    fs.SetLength(0);
                    sw.Write(JSONString);
                }

                // check tmp
                if (System.IO.File.Exists(temFilePath))
                {
                    var fileContent = await System.IO.File.ReadAllTextAsync(temFilePath);
                    // The read-back catches a write that left the file blank or not starting with
                    // a JSON object.
                    if (string.IsNullOrWhiteSpace(fileContent) || !fileContent.StartsWith("{"))
                    {
                        InfoFileLock.Release();
                        return false;
                    }
                    // Delete backup file if exist
                    if (System.IO.File.Exists(backupFilePath))
                        System.IO.File.Delete(backupFilePath);

                    // Make regular file to backup file if exist
                    if (System.IO.File.Exists(infoFilePath))
                        System.IO.File.Replace(temFilePath, infoFilePath, backupFilePath);
                    else
                        System.IO.File.Copy(temFilePath, infoFilePath, true);
                }
                else
                {
                    InfoFileLock.Release();
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Save info.config");
                InfoFileLock.Release();
                return false;
            }

            InfoFileLock.Release();
            return true;
        }

        /// <summary>
        /// Verifies a package against a CRC carried in its name. For pkg-1a2b3c4d.zip, the segment
        /// 1a2b3c4d must equal the file's computed checksum written as lowercase hex. Names without
        /// a dash, with an underscore, or whose checksum segment is not 8 characters are accepted
        /// unchecked. Any exception during the check also counts as a match.
        /// </summary>
        private async Task<bool> CheckFileHashAsync(string filePath)
        {
            try
            {
                var fileName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                if (!fileName.Contains("-") || fileName.Contains("_"))
                {
                    // only names of the form name-crc.extension without '_' carry a crc
                    return true;
                }
                // Only the second dash-separated segment is used: a-1a2b3c4d-b gives 1a2b3c4d.
                // Both sides are lowercased, so the comparison ignores case.
                var fileHash = fileName.Split("-")[1].ToLower();
                if (fileHash.Length != 8)
                {
                    // crc must be 8 hex character
                    return true;
                }
                var crcCalc = new Crc32();
                string hash = string.Empty;
                // The whole file is hashed, and each result byte is appended as two lowercase hex
                // digits.
                await using (System.IO.FileStream fileStm = System.IO.File.Open(filePath, System.IO.FileMode.Open))
                {
                    foreach (var b in crcCalc.ComputeHash(fileStm))
                    {
                        hash += b.ToString("x2").ToLower();
                    }
                }
                if (fileHash != hash)
                {
                    return false;
                }
                _logger.LogInformation($"{fileName} hash check successful");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "CheckFileHashAsync");
                return true;
            }
        }
    }
}

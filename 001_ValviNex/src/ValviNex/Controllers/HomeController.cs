/*
 * Exposes the local HTTP API that the player and its setup screens call to read and save
 * configuration, open or close the player, manage a layout template, report health and start or
 * remove programs on the host. Most endpoints hand their work to services supplied through the
 * constructor. Configuration flows through the shared _appStaticsService.AppStates dictionary,
 * which several endpoints change in place and then persist with SaveAppStates. Exit and Uninstall
 * drop a gracefulexit.flag file in the working directory before killing the current process, and
 * SaveConfig reuses Close and Exit when a save changes the configured services. Administrative
 * settings are applied by starting an elevated helper executable with command-line switches built
 * from the request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

using ValviNex.Helpers;
using ValviNex.Models.Queue;
using ValviNex.Services;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using Newtonsoft.Json;
using NAudio.CoreAudioApi;

namespace ValviNex.Controllers
{
    /// <summary>
    /// Each action has an absolute attribute route under /Api/v1, so its URL is exactly the string
    /// in its attribute and no controller-level prefix is added.
    /// </summary>
    public class HomeController : Controller
    {
        private readonly ILogger<HomeController> _logger;
        /// <summary>
        /// Source of the AppStates dictionary that the configuration endpoints change in place and
        /// then persist through SaveAppStates.
        /// </summary>
        private readonly AppStaticsService _appStaticsService;
        private readonly MonitoringClientService _monitoringClientService;
        private readonly LockService _lockService;
        private readonly BackupServerService _backupServerService;
        private readonly AutoPowerService _autoPowerService;
        private readonly LayoutTemplateService _layoutTemplateService;
        private readonly LocalStorageService _localStorageService;
        private readonly SignagePanelUpdateService _signagePanelUpdateService;
        private readonly ReportManager _reportManager;
        private readonly QueueLocalService _queueLocalService;
        private readonly QueueService _queueService;
        private readonly ScreenSaverService _screenSaverService;
        /// <summary>
        /// Creates the named "AgentClient" clients used for the API-key check and the service
        /// health probes; each caller sets its own base address and timeout on the new client.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly PrinterService _printerService;
        private readonly ConfigUpdateService _configUpdateService;
        private readonly DisplayService _displayService;

        /// <summary>
        /// Fixed absolute location of the flag file that Close deletes; unlike the other flag files
        /// written here, it does not depend on the working directory.
        /// </summary>
        private readonly String _playingFlagPath = @"C:\ValviNex\Player\playing.flag";

        /// <summary>
        /// All dependencies arrive through dependency injection; the constructor only stores them
        /// and does no other work.
        /// </summary>
        public HomeController(ILogger<HomeController> logger, AppStaticsService appStaticsService, MonitoringClientService monitoringClientService, LockService lockService, BackupServerService backupServerService, LayoutTemplateService layoutTemplateService, AutoPowerService autoPowerService, LocalStorageService localStorageService, SignagePanelUpdateService signagePanelUpdateService, ReportManager reportManager, QueueLocalService queueLocalService, QueueService queueService, IHttpClientFactory httpClientFactory, ScreenSaverService screenSaverService, PrinterService printerService, DisplayService displayService, ConfigUpdateService configUpdateService)
        {
            _logger = logger;
            _appStaticsService = appStaticsService;
            _monitoringClientService = monitoringClientService;
            _lockService = lockService;
            _backupServerService = backupServerService;
            _layoutTemplateService = layoutTemplateService;
            _autoPowerService = autoPowerService;
            _localStorageService = localStorageService;
            _signagePanelUpdateService = signagePanelUpdateService;
            _reportManager = reportManager;
            _queueLocalService = queueLocalService;
            _queueService = queueService;
            _httpClientFactory = httpClientFactory;
            _screenSaverService = screenSaverService;
            _printerService = printerService;
            _configUpdateService = configUpdateService;
            _displayService = displayService;
        }

        /// <summary>
        /// Rejects a missing or unbindable body with 400, hands the dictionary to
        /// SaveMainConfigAsync and answers 500 when the save reports Saved as false.
        /// </summary>
        [HttpPost("/Api/v1/Configs/")]
        public async Task<IActionResult> SaveConfig([FromBody] Dictionary<String, String> configs)
        {
            if (!ModelState.IsValid || configs == null)
            {
                return BadRequest();
            }

            // Initialize is passed as a delegate, not called here, so SaveMainConfigAsync decides
            // whether and when monitoring is initialised again.
            var result = await _configUpdateService.SaveMainConfigAsync(configs, _monitoringClientService.Initialize);
            if (!result.Saved)
            {
                return StatusCode(500);
            }

            // When the save reports changed services, the player is closed with the agent-settings
            // flag set and Exit then kills the current process, so in that case the Ok below is
            // not returned.
            if (result.ServicesChanged)
            {
                // With lockscreen false and goToAgentSetting true, Close writes
                // gotoagentsetting.flag before Exit writes gracefulexit.flag and ends the process.
                Close(false, true);
                Exit();
            }

            return Ok();
        }

        /// <summary>
        /// Merges each posted key into AppStates, overwriting existing values and adding new ones,
        /// then persists the whole dictionary; unlike SaveConfig it checks nothing about services
        /// and restarts nothing.
        /// </summary>
        [HttpPut("/Api/v1/Configs/")]
        public async Task<IActionResult> UpdateConfigsLive([FromBody] Dictionary<String, String> configs)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest();
            }
            // An empty dictionary skips the loop but still triggers a save of the unchanged
            // states.
            foreach (var config in configs)
            {
                if (_appStaticsService.AppStates.ContainsKey(config.Key))
                {
                    _appStaticsService.AppStates[config.Key] = config.Value!;
                }
                else
                {
                    _appStaticsService.AppStates.Add(config.Key, config.Value!);
                }
            }
            // If the first save reports failure, it waits one second and tries once more; the
            // endpoint answers Ok whatever the second attempt returns.
            var isSaved = await _appStaticsService.SaveAppStates(log: false);
            if (!isSaved)
            {
                Task.Delay(1000).Wait();
                await _appStaticsService.SaveAppStates(log: false);
            }

            return Ok();
        }

        /// <summary>
        /// Applies machine-level settings by running a helper executable elevated through the runas
        /// verb, passing one switch and value pair per enabled option, then stores the two
        /// screen-saver keys in AppStates and initialises the screen saver again. A non-zero helper
        /// exit code, a declined elevation prompt or any start failure ends the request with 400
        /// before AppStates is touched.
        /// </summary>
        [HttpPost("/Api/v1/AdminConfigs/")]
        public async Task<IActionResult> SaveAdminConfig([FromBody] Dictionary<String, String> configs)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest();
            }

            // Construct the relative path based on the current directory
            string relativeExePath = Path.Combine(Directory.GetCurrentDirectory(), "Service/Helper/SolteNoHelper.exe");

            // Configure the process to start the EXE with elevated privileges
            var processStartInfo = new ProcessStartInfo
            {
                FileName = relativeExePath,
                UseShellExecute = true, // Required to use "runas" and ElevateProcessPermissions
                Verb = "runas" // Triggers the UAC prompt
            };

            // ArgumentList is used rather than Arguments, so each item is quoted on its own and a
            // user name or password that contains spaces stays a single argument.
            Process proc = new()
            {
                StartInfo = processStartInfo
            };

            // accountCondition selects at most one account mode: "secureAccount" adds
            // --secureaccount, "autoLogin" adds the three auto-login pairs, and any other value or
            // a missing key adds neither.
            if (configs.ContainsKey("accountCondition") && configs["accountCondition"] == "secureAccount")
            {
                proc.StartInfo.ArgumentList.Add("--secureaccount");
                proc.StartInfo.ArgumentList.Add("true");
            }
            else if (configs.ContainsKey("accountCondition") && configs["accountCondition"] == "autoLogin")
            {
                // Missing credential keys become empty strings, so in this mode the helper always
                // receives all three auto-login switches, each followed by a trimmed value; a
                // posted user of " kiosk " arrives as "kiosk".
                var user = configs.ContainsKey("autoLoginUser") ? configs["autoLoginUser"].Trim() : "";
                var pass = configs.ContainsKey("autoLoginPass") ? configs["autoLoginPass"].Trim() : "";
                var domain = configs.ContainsKey("autoLoginDomain") ? configs["autoLoginDomain"].Trim() : "";
                proc.StartInfo.ArgumentList.Add("--autologinuser");
                proc.StartInfo.ArgumentList.Add(user);
                proc.StartInfo.ArgumentList.Add("--autologinpass");
                proc.StartInfo.ArgumentList.Add(pass);
                proc.StartInfo.ArgumentList.Add("--autologindomain");
                proc.StartInfo.ArgumentList.Add(domain);
            }

            // Each boolean option matches only the exact lowercase string "true"; "True" or "1"
            // leaves its switch out.
            if (configs.ContainsKey("playOnLockScreen") && configs["playOnLockScreen"] == "true")
            {
                proc.StartInfo.ArgumentList.Add("--playonlockscreen");
                proc.StartInfo.ArgumentList.Add("true");
            }

            if (configs.ContainsKey("lockAfterClose") && configs["lockAfterClose"] == "true")
            {
                proc.StartInfo.ArgumentList.Add("--lockafterclose");
                proc.StartInfo.ArgumentList.Add("true");
            }

            if (configs.ContainsKey("playOnLogin") && configs["playOnLogin"] == "true")
            {
                proc.StartInfo.ArgumentList.Add("--playonlogin");
                proc.StartInfo.ArgumentList.Add("true");
            }
            
            // System tweaks handling
            if (configs.ContainsKey("systemTweaks") && configs["systemTweaks"] == "true")
            {
                // Enable hibernate
                proc.StartInfo.ArgumentList.Add("--enablehibernate");
                // systemTweaks adds three switch pairs at once, each with the value true; the
                // option cannot enable only some of them.
                proc.StartInfo.ArgumentList.Add("true");
                
                // Disable swipes
                proc.StartInfo.ArgumentList.Add("--disableswipes");
                proc.StartInfo.ArgumentList.Add("true");
                
                // Enable high performance mode
                proc.StartInfo.ArgumentList.Add("--highperformance");
                proc.StartInfo.ArgumentList.Add("true");
                
                // Enable touch keyboard automatic invocation for touch devices
                try
                {
                    // These two touch-keyboard values are written directly to the current user's
                    // hive by this process, not by the helper. OpenSubKey returns null when the
                    // key does not exist, and then nothing is written; any registry exception is
                    // swallowed so the helper still runs.
                    using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\TabletTip\1.7", true);
                    if (key != null)
                    {
                        // Enable automatic invocation when focusing on text fields
                        key.SetValue("EnableDesktopModeAutoInvoke", 1, Microsoft.Win32.RegistryValueKind.DWord);
                        // Enable touch keyboard to appear when tapping on input fields
                        key.SetValue("TouchKeyboardTapInvoke", 2, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                }
                catch { }
            }

            // WaitForExitAsync has no timeout, so the request stays open until the helper exits.
            try
            {
                proc.Start();
                await proc.WaitForExitAsync();
                // Any non-zero exit code counts as failure; the helper's output is not captured,
                // so the 400 carries no detail.
                if (proc.ExitCode != 0)
                {
                    return BadRequest();
                }
            }
            catch
            {
                return BadRequest();
            }
            // AppStates is reloaded first so the two screen-saver keys are written on top of the
            // persisted states rather than over an older in-memory copy.
            await _appStaticsService.LoadAppStates();
            // Only screenSaverMode and screenSaverIdleTimeout are copied into AppStates; every
            // other key is used only to build helper switches, the registry step or the
            // screen-saver decision below.
            foreach(var config in configs)
            {
                if (config.Key == "screenSaverMode" || config.Key == "screenSaverIdleTimeout")
                {
                    _appStaticsService.AppStates[config.Key] = config.Value;
                }
            }
            // Same single retry after one second as in UpdateConfigsLive.
            var isSaved = await _appStaticsService.SaveAppStates(log: false);
            if (!isSaved)
            {
                Task.Delay(1000).Wait();
                await _appStaticsService.SaveAppStates(log: false);
            }

            // ActivateDeactivateScreenSaver is called only when none of playOnLockScreen,
            // playOnLogin and screenSaverMode is the string "true"; if any one of them is set,
            // this step is skipped.
            if (!configs.ContainsKey("playOnLockScreen") || configs["playOnLockScreen"] != "true")
            {
                if (!configs.ContainsKey("playOnLogin") || configs["playOnLogin"] != "true")
                {
                    if (!configs.ContainsKey("screenSaverMode") || configs["screenSaverMode"] != "true")
                    {
                        Helpers.Helpers.ActivateDeactivateScreenSaver("");
                    }
                }
            }
            // States are reloaded once more after the save, so the screen-saver service is
            // initialised against the states as stored.
            await _appStaticsService.LoadAppStates();
            _screenSaverService.Init(false);
            return Ok();
        }

        /// <summary>
        /// Refreshes from the main server only when serverUrl is missing or blank, or when
        /// Cdn.Services is null or empty; otherwise it returns the in-memory AppStates with no
        /// network call. The whole dictionary is serialised, so the response contains every stored
        /// key.
        /// </summary>
        [HttpGet("/Api/v1/Configs")]
        public async Task<IActionResult> GetConfig()
        {
            if(!_appStaticsService.AppStates.ContainsKey("serverUrl") || String.IsNullOrWhiteSpace(_appStaticsService.AppStates["serverUrl"]) || Cdn.Services == null || Cdn.Services.Count == 0)
            {
                await _appStaticsService.UpdateConfigsFromMainServerAsync();
            }
            return Ok(_appStaticsService.AppStates);
        }

        /// <summary>
        /// Returns the proxy service list from Cdn for this request. When a layout template is
        /// loaded, it points the storage-typed and api-typed entries at this agent's own loopback
        /// endpoint and adds either entry with a fixed Id when it is absent.
        /// </summary>
        [HttpGet("/Api/v1/Service/Config/{id}")]
        public IActionResult GetCdnServices(String id)
        {
            // int.Parse throws when the "port" key is missing or not numeric. With a valid
            // certificate the agent is reached over https on the next port, otherwise over http on
            // the configured one: port 5000 gives https on 5001 or http on 5000, both on loopback.
            var port = int.Parse(_appStaticsService.AppStates["port"]);
            var agentPath = Program.HasValidCertificate ? "https://127.0.0.1:" + (port + 1) : "http://127.0.0.1:" + port;
            var cdnServices = Cdn.GetElpyAgentProxyServices(HttpContext);
            // Without a loaded layout template, the list from Cdn is returned unchanged.
            if (_layoutTemplateService.LayoutTemplateData != null)
            {
                // If several entries share the type, only the first one has its Path replaced.
                if (cdnServices.FirstOrDefault(f => f.Type == "ralrotec_storage") != null)
                {
                    cdnServices.First(f => f.Type == "ralrotec_storage").Path = agentPath;
                }
                else
                {
                    cdnServices.Add(new CdnServiceForService
                    {
                        Id = "0143778f-c2ad-42ae-a6d9-1489da3716f4",
                        Type = "ralrotec_storage",
                        Path = agentPath,
                        Name = "ralrotec_storage"
                    });
                }
                if (cdnServices.FirstOrDefault(f => f.Type == "ralrotec_api") != null)
                {
                    cdnServices.First(f => f.Type == "ralrotec_api").Path = agentPath;
                }
                else
                {
                    cdnServices.Add(new CdnServiceForService
                    {
                        Id = "6374b0fd-f837-483a-9b5a-afdfcf7014df",
                        Type = "ralrotec_api",
                        Path = agentPath,
                        Name = "ralrotec_api"
                    });
                }
            }

            return Ok(new
            {
                data = new Dictionary<String, String>(),
                services = cdnServices,
            });
        }

        /// <summary>
        /// Combines the local storage download counters with the live signage command.
        /// GetAndResetLiveSignageCommand runs on every poll, so whatever that method resets happens
        /// as a side effect of reading status.
        /// </summary>
        [HttpGet("/Api/v1/status/")]
        public IActionResult GetStatusAsync()
        {
            var downloadingStat = _localStorageService.GetDownloadingStat();
            // The first tuple element is discarded, and the command value is sent both as
            // LiveSignageCommand and as LiveSignageCommandResult.
            var (_, id, command, data) = _monitoringClientService.GetAndResetLiveSignageCommand();
            return Ok(new
            {
                AllMediaCount = downloadingStat.downloadingCount,
                TotalPercent = downloadingStat.downloadingSize,
                DownloadedFileCount = downloadingStat.failedCount,
                _localStorageService.FreeStorageStatus,
                LiveSignageCommand = command,
                LiveSignageCommandId = id,
                LiveSignageCommandResult = command,
                LiveSignageCommandData = data
            });
        }

        /// <summary>
        /// Always answers 200 and carries the connection state in the success flag, so callers must
        /// read the body, not the status code.
        /// </summary>
        [HttpGet("/Api/v1/IsConnected")]
        public IActionResult IsConnected()
        {
            if (_monitoringClientService.IsConnected())
            {
                return Ok(new { success = true });
            }
            return Ok(new { success = false });
        }

        /// <summary>
        /// Passes the services OpenSignage needs and maps its boolean to 200 or 400, both without a
        /// body.
        /// </summary>
        [HttpGet("/Api/v1/OpenSignage")]
        public IActionResult OpenSignage()
        {
            if (Helpers.Helpers.OpenSignage(_appStaticsService, _lockService, _backupServerService, _layoutTemplateService, _queueService, _logger))
            {
                return Ok();
            }
            else
            {
                return BadRequest();
            }
        }

        /// <summary>
        /// ClearCache runs on a thread-pool task that is not awaited, so Ok returns at once and
        /// failures inside ClearCache never reach the caller.
        /// </summary>
        [HttpGet("/Api/v1/ClearCache")]
        public IActionResult ClearCache()
        {
            var task = Task.Run(Helpers.Helpers.ClearCache);
            return Ok();
        }

        /// <summary>
        /// Marks the exit as graceful, launches the uninstaller elevated with the runas verb and
        /// then kills the current process, so the Ok below is never delivered. If the elevated
        /// start fails, for example when the UAC prompt is declined, Start throws before the kill
        /// and the flag file stays behind.
        /// </summary>
        [HttpGet("/Api/v1/Uninstall")]
        public IActionResult Uninstall()
        {
            // The flag is created and its handle closed first, so the file is on disk by the time
            // the process is killed.
            FileStream fs = System.IO.File.Create(Path.Combine(Directory.GetCurrentDirectory(), "gracefulexit.flag"));
            fs.Close();
            Process proc = new();
            proc.StartInfo.FileName = Path.Combine(Directory.GetCurrentDirectory(), @"uninstaller", @"ValviNexUninstaller.exe");
            // Required to use "Verb", which ElevateProcessPermissions needs in order to request permission
            proc.StartInfo.UseShellExecute = true;
            proc.StartInfo.Verb = "runas";
            proc.Start();
            Process.GetCurrentProcess().Kill();
            return Ok();
        }

        /// <summary>
        /// Writes gracefulexit.flag in the working directory and kills the current process at once;
        /// Kill skips the host's normal shutdown, and the response is not sent.
        /// </summary>
        [HttpGet("/Api/v1/Exit")]
        public IActionResult Exit()
        {
            FileStream fs = System.IO.File.Create(Path.Combine(Directory.GetCurrentDirectory(), "gracefulexit.flag"));
            fs.Close();
            Process.GetCurrentProcess().Kill();
            return Ok();
        }

        /// <summary>
        /// Closes the player through CloseSignage, removes the playing flag, then optionally locks
        /// the workstation and optionally drops gotoagentsetting.flag in the working directory.
        /// Both options default to false when they are absent from the query.
        /// </summary>
        [HttpGet("/Api/v1/Close")]
        public IActionResult Close([FromQuery] bool lockscreen = false, [FromQuery] bool goToAgentSetting = false)
        {
            Helpers.Helpers.CloseSignage(_appStaticsService, _lockService, _logger);

            // Always remove playing flag when closing the player
            if (System.IO.File.Exists(_playingFlagPath))
            {
                // A failed delete, such as a file still in use, is ignored so that the lock and
                // flag steps still run.
                try
                {
                    System.IO.File.Delete(_playingFlagPath);
                }
                catch { }
            }

            if (lockscreen)
            {
                Helpers.Helpers.LockScreen(_logger);
            }

            if (goToAgentSetting)
            {
                FileStream fs = System.IO.File.Create(Path.Combine(Directory.GetCurrentDirectory(), "gotoagentsetting.flag"));
                fs.Close();
            }
            return Ok();
        }

        /// <summary>
        /// Enumerates printers synchronously on every call; the async signature does no
        /// asynchronous work.
        /// </summary>
        [HttpGet("/Api/v1/Printers")]
        public async Task<IActionResult> Printers()
        {
            return Ok(GetPrinters());
        }

        /// <summary>
        /// Returns PrinterService.PrinterDefaultStatus as it stands; no printer query happens in
        /// this request.
        /// </summary>
        [HttpGet("/Api/v1/DefaultPrinter")]
        public async Task<IActionResult> DefaultPrinter()
        {
            return Ok(_printerService.PrinterDefaultStatus);
        }

        /// <summary>
        /// Replaces the layout template with the contents of a zip archive at a local path. The
        /// extension must be exactly ".eliv", compared case-sensitively so ".ELIV" is rejected, and
        /// the file must exist. The old UserData/LayoutTemplate directory is then deleted, the
        /// archive is extracted there and the template service reloads.
        /// </summary>
        [HttpGet("/Api/v1/AddLayoutTemplate")]
        public async Task<IActionResult> AddLayoutTemplate([FromQuery] String path) // Full Path to layout file
        {
            // check file extension
            if (Path.GetExtension(path) != ".eliv")
            {
                return BadRequest();
            }
            if (!System.IO.File.Exists(path))
            {
                return BadRequest();
            }
            var layoutDir = Path.Combine(Directory.GetCurrentDirectory(), "UserData", "LayoutTemplate");
            // An existing directory is deleted and not recreated, because
            // ZipFile.ExtractToDirectory creates the destination itself; a failed delete returns
            // 400 and can leave part of the previous template in place.
            if (Directory.Exists(layoutDir))
            {
                try
                {
                    Directory.Delete(layoutDir, true);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "AddLayoutTemplate");
                    return BadRequest();
                }
            }
            else
            {
                Directory.CreateDirectory(layoutDir);
            }
            // Extraction errors such as a corrupt archive are not caught here, so they surface as
            // an unhandled exception after the old template has already been removed.
            ZipFile.ExtractToDirectory(path, layoutDir);
            // LoadAsync is awaited after extraction, so the service reads the files just written.
            await _layoutTemplateService.LoadAsync();
            return Ok();
        }

        /// <summary>
        /// Deletes the template directory if present and reloads the service; calling it with no
        /// template installed still returns Ok.
        /// </summary>
        [HttpGet("/Api/v1/RemoveLayoutTemplate")]
        public async Task<IActionResult> RemoveLayoutTemplate()
        {
            var layoutDir = Path.Combine(Directory.GetCurrentDirectory(), "UserData", "LayoutTemplate");
            if (Directory.Exists(layoutDir))
            {
                try
                {
                    Directory.Delete(layoutDir, true);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "AddLayoutTemplate");
                    return BadRequest();
                }
            }
            await _layoutTemplateService.LoadAsync();
            return Ok();
        }

        /// <summary>
        /// Reports the result as the strings "true" or "false", not JSON booleans, based only on
        /// whether LayoutTemplateData is currently non-null.
        /// </summary>
        [HttpGet("/Api/v1/HasLayoutTemplate")]
        public async Task<IActionResult> HasLayoutTemplate()
        {
            if (_layoutTemplateService.LayoutTemplateData != null)
            {
                return Ok(new { success = "true" });
            }
            return Ok(new { success = "false" });
        }

        // Telemetry (apikey) should be added to appStaticsService.AppStates
        [HttpGet("/Api/v1/telemetry/healthcheckout")]
        public async Task<IActionResult> HealthCheckOut()
        {
            // CreateReport must return a flat JSON object of string values, because it is
            // deserialised into a string dictionary. The agent then adds apiKey,
            // monitoringConnected, hasValidCertificate and isAdmin; Dictionary.Add throws if the
            // report already holds any of those keys.
            var report = await _reportManager.CreateReport();
            var reportDic = JsonConvert.DeserializeObject<Dictionary<string, string>>(report);
            string? apikey = null;
            var isAdmin = false;
            if (_appStaticsService.AppStates.ContainsKey("apiKey"))
            {
                apikey = _appStaticsService.AppStates["apiKey"];
            }
            // apiKey is added with a null value when AppStates has no apiKey entry.
            reportDic!.Add("apiKey", apikey);
            reportDic!.Add("monitoringConnected", _monitoringClientService.IsConnected().ToString());
            reportDic!.Add("hasValidCertificate", Program.HasValidCertificate.ToString());
            var username = "";
            try
            {
                // Administrator membership is read from the current Windows token; on any failure
                // isAdmin stays false and the report is still sent.
                using var identity = WindowsIdentity.GetCurrent();
                var principal = new System.Security.Principal.WindowsPrincipal(identity);
                isAdmin = principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                username = identity.Name.Split('\\').Last();
            }
            catch
            {

            }
            reportDic!.Add("isAdmin", isAdmin.ToString());
            // Player Log
            var playerLogPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"ValviNexPlayer\logs", "main.log");
            // The player log is read from main.log under the roaming application-data folder of
            // the account running the agent. A missing file or read error is reported as text in
            // place of the log, so the response always holds a string here.
            string playerLog;
            if (System.IO.File.Exists(playerLogPath))
            {
                try
                {
                    playerLog = await System.IO.File.ReadAllTextAsync(playerLogPath);
                }
                catch(Exception ex)
                {
                    playerLog = "Failed : " + ex.Message;
                }
            }
            else
            {
                playerLog = "Does Not Exists: " + playerLogPath;
            }
            // Agent Log
            var agentLogPath = System.IO.Path.Combine(Directory.GetCurrentDirectory(), "logs", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            // Agent logs are named by local date in yyyy-MM-dd form; when the plain file for a day
            // is absent, a name with ".0" before ".log" is tried. Today and the previous day are
            // read separately with the same fallback, and when neither file exists the message
            // names only the plain path.
            var agentLogPathAlt = System.IO.Path.Combine(Directory.GetCurrentDirectory(), "logs", DateTime.Now.ToString("yyyy-MM-dd") + ".0.log");
            var agentLogPathYesterday = System.IO.Path.Combine(Directory.GetCurrentDirectory(), "logs", DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd") + ".log");
            var agentLogPathYesterdayAlt = System.IO.Path.Combine(Directory.GetCurrentDirectory(), "logs", DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd") + ".0.log");
            string agentLog;
            if (System.IO.File.Exists(agentLogPath))
            {
                try
                {
                    agentLog = await System.IO.File.ReadAllTextAsync(agentLogPath);
                }
                catch (Exception ex)
                {
                    agentLog = "Failed : " + ex.Message;
                }
            }
            else if (System.IO.File.Exists(agentLogPathAlt))
            {
                try
                {
                    agentLog = await System.IO.File.ReadAllTextAsync(agentLogPathAlt);
                }
                catch (Exception ex)
                {
                    agentLog = "Failed : " + ex.Message;
                }
            }
            else
            {
                agentLog = "Does Not Exists: " + agentLogPath;
            }
            string agentLogYesterday;
            if (System.IO.File.Exists(agentLogPathYesterday))
            {
                try
                {
                    agentLogYesterday = await System.IO.File.ReadAllTextAsync(agentLogPathYesterday);
                }
                catch (Exception ex)
                {
                    agentLogYesterday = "Failed : " + ex.Message;
                }
            }
            else if (System.IO.File.Exists(agentLogPathYesterdayAlt))
            {
                try
                {
                    agentLogYesterday = await System.IO.File.ReadAllTextAsync(agentLogPathYesterdayAlt);
                }
                catch (Exception ex)
                {
                    agentLogYesterday = "Failed : " + ex.Message;
                }
            }
            else
            {
                agentLogYesterday = "Does Not Exists: " + agentLogPathYesterday;
            }

            // reportTime is UTC, while the log file names use local time, so near midnight the two
            // can point to different days.
            return Ok(new
            {
                reportTime = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture),
                reportDic = reportDic,
                appStates = _appStaticsService.AppStates,
                playerLog = playerLog,
                agentLogYesterday = agentLogYesterday,
                agentLogToday = agentLog,
            });
        }

        /// <summary>
        /// When the local queue service is ready and active, the department comes from its
        /// QmsConfig and qms is true; otherwise the queue service's default department is returned
        /// with qms false.
        /// </summary>
        [HttpGet("/Api/v1/Remote/Configs")]
        public async Task<IActionResult> GetRemoteConfigs()
        {
            return Ok(new
            {
                data = new
                {
                    department = _queueLocalService.IsReadyAndActive ? _queueLocalService.QmsConfig.Department : _queueService.DefaultDepartment, qms = _queueLocalService.IsReadyAndActive
                }
            });
        }

        /// <summary>
        /// "activate" and "reset" both call ActivateAsync(true), "deactivate" calls
        /// DeactivateAsync, and any other or missing state returns success false without touching
        /// the queue; the comparisons are case-sensitive.
        /// </summary>
        [HttpGet("/Api/v1/Remote/Qms/Activate")]
        public async Task<IActionResult> SetQmsActivationState([FromQuery] String state)
        {
            var status = false;
            if (state == "activate")
            {
                status = await _queueLocalService.ActivateAsync(true);
            }
            if (state == "deactivate")
            {
                status = await _queueLocalService.DeactivateAsync();
            }
            if (state == "reset")
            {
                status = await _queueLocalService.ActivateAsync(true);
            }
            return Ok(new
            {
                data = new
                {
                    success = status
                }
            });
        }

        /// <summary>
        /// Asks the API service at Cdn's api path whether the key is valid and maps the answer to a
        /// status string. The result is "na" when the path or key is blank or the call throws,
        /// "true" on any 2xx, the two named BadRequest bodies passed through as they are, and
        /// otherwise the HttpStatusCode name.
        /// </summary>
        [HttpGet("/Api/v1/IsApiKeyValid/{apiKey}")]
        public async Task<IActionResult> IsApiKeyValid(String apiKey)
        {
            var apiPath = Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecApi);
            if (String.IsNullOrWhiteSpace(apiPath) || String.IsNullOrWhiteSpace(apiKey))
            {
                return Ok(new { status = "na" });
            }
            if (!String.IsNullOrWhiteSpace(apiPath))
            {
                // The named client is new for each call, so BaseAddress and the 15-second Timeout
                // can be set before its first request, which HttpClient requires.
                var client = _httpClientFactory.CreateClient("AgentClient");
                client.BaseAddress = new Uri(apiPath);
                client.Timeout = TimeSpan.FromSeconds(15);
                try
                {
                    var response = await client.GetAsync($"Api/v1/Signage/IsKeyValid/{apiKey}");
                    // The body is read before the status check because the BadRequest branches
                    // compare it.
                    var responseContent = await response.Content.ReadAsStringAsync();

                    // Any 2xx status counts as valid, whatever the body says.
                    if (response.IsSuccessStatusCode)
                    {
                        return Ok(new { status = "true" });
                    }

                    // The API returns BadRequest with content "ApiKeyNotFound", map to stable status
                    if (response.StatusCode == HttpStatusCode.BadRequest && String.Equals(responseContent, "ApiKeyNotFound", StringComparison.OrdinalIgnoreCase))
                    {
                        return Ok(new { status = "ApiKeyNotFound" });
                    }
                    // Keep API "false" separate from the "ApiKeyNotFound" message to clearly differentiate invalid vs missing
                    if (response.StatusCode == HttpStatusCode.BadRequest && String.Equals(responseContent, "ApiKeyNotValid", StringComparison.OrdinalIgnoreCase))
                    {
                        return Ok(new { status = "ApiKeyNotValid" });
                    }

                    // Any other status, including BadRequest with a different body, is returned by
                    // its enum name; a 500 becomes "InternalServerError" and a 404 becomes
                    // "NotFound".
                    return Ok(new { status = response.StatusCode.ToString() });
                }
                catch
                {
                    // apiPath was already checked as non-blank above, so an exception falls
                    // through to the final "na" response.
                    if (String.IsNullOrWhiteSpace(apiPath))
                    {
                        return Ok(new { status = "na" });
                    }
                }
            }
            return Ok(new { status = "na" });
        }

        /// <summary>
        /// Probes six services concurrently: each ServiceHealthCheck task starts as soon as it is
        /// created. Task.WhenAll returns the results in argument order, which the index assignments
        /// below rely on. Each entry pairs the returned body, or null when the probe was skipped or
        /// failed, with the path that was probed.
        /// </summary>
        [HttpGet("/Api/v1/Services/Telemetry/Healthcheckout")]
        public async Task<IActionResult> Healthcheckout()
        {
            var apiPath = Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecApi);
            // The null-forgiving operator only silences the compiler; a null path reaches
            // ServiceHealthCheck, which treats it as blank and returns null.
            var apiHealthCheckTask = ServiceHealthCheck(apiPath!);
            string? apiHealthCheck = null;
            var queuePath = Cdn.GetServicePath(Cdn.ServiceTypes.TorlaVan);
            var queueHealthCheckTask = ServiceHealthCheck(queuePath!);
            string? queueHealthCheck = null;
            var storagePath = Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecStorage);
            var storageHealthCheckTask = ServiceHealthCheck(storagePath!);
            string? storageHealthCheck = null;
            var reportPath = Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecReport);
            var reportHealthCheckTask = ServiceHealthCheck(reportPath!);
            string? reportHealthCheck = null;
            var monitorPath = Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecMonitor);
            var monitorHealthCheckTask = ServiceHealthCheck(monitorPath!);
            string? monitorHealthCheck = null;
            var storePath = Cdn.GetServicePath(Cdn.ServiceTypes.RalrotecStore);
            var storeHealthCheckTask = ServiceHealthCheck(storePath!);
            string? storeHealthCheck = null;
            var healthChecks = await Task.WhenAll(apiHealthCheckTask, queueHealthCheckTask, storageHealthCheckTask, reportHealthCheckTask, monitorHealthCheckTask, storeHealthCheckTask);
            apiHealthCheck = healthChecks[0];
            queueHealthCheck = healthChecks[1];
            storageHealthCheck = healthChecks[2];
            reportHealthCheck = healthChecks[3];
            monitorHealthCheck = healthChecks[4];
            storeHealthCheck = healthChecks[5];
            // Entries are listed in a different order from the probes (report, storage, queue,
            // api, monitor, store) and serialised as key/value pairs, so the response is an array
            // rather than an object keyed by service name.
            var healthcheckData = new List<KeyValuePair<string, object>>() { new KeyValuePair<string, object>("report", new { Health = reportHealthCheck, Path = reportPath }), new KeyValuePair<string, object>("storage", new { Health = storageHealthCheck, Path = storagePath }), new KeyValuePair<string, object>("queue", new { Health = queueHealthCheck, Path = queuePath }), new KeyValuePair<string, object>("api", new { Health = apiHealthCheck, Path = apiPath }), new KeyValuePair<string, object>("monitor", new { Health = monitorHealthCheck, Path = monitorPath }), new KeyValuePair<string, object>("store", new { Health = storeHealthCheck, Path = storePath }) };
            return Ok(new { data = new { healthcheck = healthcheckData } });
        }

        /// <summary>
        /// Starts a program on the host for a caller that holds the agent's API key. It kills
        /// running processes with the same name, waits, launches the file through the shell, gives
        /// the path and timeout to the screen-saver service, closes the player and optionally locks
        /// the screen.
        /// </summary>
        [HttpGet("/Api/v1/Command/Run")]
        public async Task<IActionResult> Run([FromQuery] String path, String argument, [FromQuery] int timeout = 0, [FromQuery] String apiKey = null)
        {
            // Only a caller that holds this agent's API key may start a program.
            if (String.IsNullOrEmpty(apiKey) || !_appStaticsService.AppStates.TryGetValue("apiKey", out var agentApiKey) || apiKey != agentApiKey)
            {
                // A missing query key, an agent with no stored apiKey or a mismatch all give 401
                // before the path is examined; the comparison is ordinal and case-sensitive.
                return Unauthorized();
            }
            // A null or malformed path makes GetFullPath throw outside the try below; a path to a
            // file that does not exist gets 400.
            if (System.IO.Path.IsPathRooted(System.IO.Path.GetFullPath(path)) && System.IO.File.Exists(path))
            {
                try
                {
                    _logger.LogInformation($"Command Command: {path} {timeout}");

                    // Kill any existing process with the same file name before starting the new one
                    try
                    {
                        // Every running process whose name matches the file name without extension
                        // is killed first, so the program replaces an earlier instance instead of
                        // running beside it; kill failures such as access denied are ignored.
                        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path));
                        foreach (var existingProcess in processes)
                        {
                            existingProcess.Kill();
                        }
                    }
                    catch { }

                    // Also search by the full filename with extension
                    try
                    {
                        // A second lookup uses the name with its extension, and its errors are
                        // ignored in the same way.
                        var processes = Process.GetProcessesByName(Path.GetFileName(path));
                        foreach (var existingProcess in processes)
                        {
                            existingProcess.Kill();
                        }
                    }
                    catch { }

                    // The 1.5-second pause separates the kills from the new start, because Kill
                    // returns without waiting for the processes to exit.
                    await Task.Delay(1500);
                    // UseShellExecute lets the path be any file the shell can open, not only an
                    // executable; the argument string is passed on unchanged.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = path,
                        Arguments = String.IsNullOrEmpty(argument) ? "" : argument,
                        UseShellExecute = true,
                    });

                    // Initialize ScreenSaverService with timeout and executable path
                    _screenSaverService.Init(true, true, timeout, path);

                    // The player is closed only after the new program has started, and the screen
                    // is locked afterwards when AppStates holds lockAfterClose as the exact string
                    // "true".
                    Helpers.Helpers.CloseSignage(_appStaticsService, _lockService, _logger);

                    if (_appStaticsService.AppStates.ContainsKey("lockAfterClose") && _appStaticsService.AppStates["lockAfterClose"] == "true")
                    {
                        Helpers.Helpers.LockScreen(_logger);
                    }
                }
                catch (Exception err)
                {
                    // A failure in any of these steps returns 400 with the exception message;
                    // processes already killed stay killed.
                    _logger.LogError($"Failed to execute file: {path} {timeout} {err.Message}");
                    return BadRequest("Failed to execute file: " + err.Message);
                }
            }
            else
            {
                _logger.LogError($"Invalid file path or file does not exist: {path} {timeout}");
                return BadRequest("Invalid file path or file does not exist.");
            }

            return Ok();
        }

        /// <summary>
        /// Returns the body of a service's telemetry health endpoint. It returns null when the path
        /// is blank, when it equals the fixed local address (compared case-insensitively), or when
        /// the call fails, throws or exceeds 10 seconds. A non-success status therefore looks the
        /// same to callers as an unreachable service.
        /// </summary>
        private async Task<String?> ServiceHealthCheck(String path)
        {
            if (!String.IsNullOrWhiteSpace(path) && !String.Equals(path, "https://127.0.0.1:6263/", StringComparison.OrdinalIgnoreCase))
            {
                var client = _httpClientFactory.CreateClient("AgentClient");
                client.BaseAddress = new Uri(path);
                client.Timeout = TimeSpan.FromSeconds(10);
                try
                {
                    var response = await client.GetAsync($"Api/v1/telemetry/healthcheckout");
                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadAsStringAsync();
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Removes the named value from the machine-wide Run key, then from the current user's Run
        /// key. With a null appPath the value is deleted without a check; otherwise it is deleted
        /// only when its stored text equals appPath ignoring case, so a stored C:\App\Run.exe
        /// matches c:\app\run.exe. A missing value makes DeleteValue or the ToString call throw;
        /// both blocks log the exception, but only a failure in the current-user block makes the
        /// result false.
        /// </summary>
        public static bool RemoveFromStartup(String appTitle, String appPath, ILogger logger)
        {
            // The path to the key where Windows looks for startup applications
            RegistryKey rk;
            try
            {
                // Opening the machine-wide key for writing needs administrator rights; without
                // them the exception is logged and the user-level removal still runs.
                rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                if (appPath == null)
                {
                    rk?.DeleteValue(appTitle);
                }
                else if (rk?.GetValue(appTitle).ToString().ToLower() == appPath.ToLower())
                {
                    rk?.DeleteValue(appTitle);
                }
            }
            catch
            (Exception ex)
            {
                logger.LogError(ex.ToString());
            }
            try
            {
                rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                if (appPath == null)
                {
                    rk?.DeleteValue(appTitle);
                }
                else if (rk?.GetValue(appTitle).ToString().ToLower() == appPath.ToLower())
                {
                    rk?.DeleteValue(appTitle);
                }
            }
            catch
            (Exception ex)
            {
                logger.LogError(ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Bit values match the dwFlags of the Win32 MoveFileEx function and can be combined;
        /// ReplaceExisting | CopyAllowed gives 3, which overwrites a target on another volume by
        /// copying.
        /// </summary>
        [Flags]
        internal enum MoveFileFlags
        {
            None = 0,
            ReplaceExisting = 1,
            CopyAllowed = 2,
            DelayUntilReboot = 4,
            // <summary>
            // write through is set, but still subsequent operations on the source or destination may return before the data reaches disk.
            // </summary>
            WriteThrough = 8,
            CreateHardlink = 16,
            FailIfNotTrackable = 32,
        }

        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error report why MoveFileEx returned false,
        /// and CharSet.Unicode binds to the wide-character entry point, so paths are passed as
        /// UTF-16.
        /// </summary>
        internal static class NativeMethods
        {
            // Enables MoveFileEx to move files across disks which is impossible using MoveFile
            [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);
        }

        /// <summary>
        /// Lists each installed printer whose settings report IsValid, with its default paper size
        /// in whole millimetres and a default-printer flag. A printer that throws while being read
        /// is skipped, and a failure to enumerate printers yields an empty array, so the result is
        /// never null.
        /// </summary>
        public static PrinterInfo[] GetPrinters()
        {
            var printerList = new List<PrinterInfo>();
            try
            {
                // Get default printer name first
                var defaultSettings = new PrinterSettings();
                // A new PrinterSettings starts on the system default printer, so its name is the
                // one every installed printer is compared against, ignoring case.
                string defaultPrinterName = defaultSettings.PrinterName;

                foreach (string printerName in PrinterSettings.InstalledPrinters)
                {
                    try
                    {
                        var printerSettings = new PrinterSettings
                        {
                            PrinterName = printerName
                        };
                        // A printer whose settings are not valid is left out silently, just like
                        // one that throws.
                        if (printerSettings.IsValid)
                        {
                            // The size in hundredths of an inch is multiplied by 0.254 and
                            // truncated: a Letter page of 850 by 1100 becomes 215 by 279 mm, and
                            // A4 reported as 827 by 1169 becomes 210 by 296.
                            var paperSize = printerSettings.DefaultPageSettings.PaperSize;
                            // Paper size is in 1/100 inch, convert to mm
                            printerList.Add(new PrinterInfo
                            {
                                Name = printerName,
                                PageWidth = (int)(paperSize.Width * 0.254),
                                PageHeight = (int)(paperSize.Height * 0.254),
                                IsDefault = printerName.Equals(defaultPrinterName, StringComparison.OrdinalIgnoreCase)
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // Skip problematic printers (offline, disconnected network printers, etc.)
                        continue;
                    }
                }
            }
            catch (Exception)
            {
                // Return empty array if can't enumerate printers
            }
            return printerList.ToArray();
        }

        /// <summary>
        /// Looks up the default printer through WMI Win32_Printer and returns a small JSON-like
        /// string with the Name and numeric PrinterState of the first matching row. An empty string
        /// means there is no default printer, no matching row or a WMI error.
        /// </summary>
        private static String GetDefaultPrinterStatus()
        {
            try
            {
                // Get the default printer name
                var defaultPrinter = GetDefaultPrinterName();
                if (string.IsNullOrEmpty(defaultPrinter))
                    return string.Empty;

                // Query WMI to get the default printer status
                var query = "SELECT * FROM Win32_Printer WHERE Name = '" + defaultPrinter.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
                // Backslashes and single quotes in the name are escaped for the WQL string
                // literal, so a network printer named \\server\labels is queried as
                // \\\\server\\labels.
                using (var searcher = new ManagementObjectSearcher(query))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject printer in results)
                    {
                        // Convert.ToUInt32 turns a null PrinterState into 0 rather than throwing.
                        var status = Convert.ToUInt32(printer["PrinterState"]);
                        return $"{{\"Name\": \"{printer["Name"]}\", \"PrinterStatus\": \"{status}\"}}";
                    }
                }
            }
            catch (Exception)
            {
                // Ignore any WMI exceptions and return an empty string
            }
            return string.Empty;
        }

        /// <summary>
        /// A new PrinterSettings targets the default printer; its name is returned only when
        /// IsDefaultPrinter confirms it, and null is returned when there is no default or
        /// PrinterSettings throws.
        /// </summary>
        private static string GetDefaultPrinterName()
        {
            try
            {
                var settings = new PrinterSettings();
                return settings.IsDefaultPrinter ? settings.PrinterName : null;
            }
            catch
            {
                return null;
            }
        }
    }
}

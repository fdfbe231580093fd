/*
 * Serves panel and installer packages to devices from this agent. Package metadata comes from the
 * shared-assets service or, when that service has none, from the configured upstream server. Each
 * info endpoint rewrites the download link to point at this agent's own host, so devices then call
 * the matching file endpoint here. That endpoint resolves the requested name under a fixed base
 * folder. When the file is absent, it asks an update service to fetch the package and answers 404.
 * A separate endpoint launches an elevated activator executable and reports whether it succeeded.
 */
using ValviNex.Helpers;
using ValviNex.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace ValviNex.Controllers
{
    public class CdnController : Controller
    {
        private readonly AppStaticsService _appStaticsService;
        private readonly SharedAssetsService _sharedAssetsService;
        private readonly ILogger<HomeController> _logger;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly SignagePanelUpdateService _signagePanelUpdateService;
        private readonly MonitoringClientService _monitoringClientService;

        /// <summary>
        /// Upstream base URL, read once per controller instance from app state and kept ending in
        /// "/".
        /// </summary>
        private string _serverUrl;
        public CdnController(
            AppStaticsService appStaticsService,
            SharedAssetsService sharedAssetsService,
            ILogger<HomeController> logger,
            IHttpClientFactory httpClientFactory,
            SignagePanelUpdateService signagePanelUpdateService,
            MonitoringClientService monitoringClientService)
        {
            _appStaticsService = appStaticsService;
            _sharedAssetsService = sharedAssetsService;
            _logger = logger;
            _httpClientFactory = httpClientFactory;
            _signagePanelUpdateService = signagePanelUpdateService;
            _monitoringClientService = monitoringClientService;
            _serverUrl = _appStaticsService.AppStates["serverUrl"];
            if (!_serverUrl.EndsWith("/")) _serverUrl += "/";
        }


        [HttpGet("/Api/v1/Cdn/Activate")]
        public IActionResult Activate()
        {
            using var process = new Process();
            process.StartInfo.FileName = Path.Combine(Directory.GetCurrentDirectory(), "cdn", "ValviNexCDNActivator.exe");
            // Shell execution is required for the "runas" verb, which asks Windows to run the
            // activator with elevation.
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.Verb = "runas";
            try
            {
                process.Start();
                // Blocks this request until the activator exits, because ExitCode can only be read
                // after that.
                process.WaitForExit();
            }
            catch
            {
                return Ok(new { success = false /* user may have canceled the prompt window */ });
            }
            if (process.ExitCode != 0)
            {
                return Ok(new { success = false /* exit code is nonzero, depict this as a denial */ });
            }

            return Ok(new { success = true });
        }

        [HttpGet("/Api/v1/Agent/Config")]
        public async Task<IActionResult> GetAgentConfigAsync()
        {
            // The version map is always empty here; only the data part varies per request.
            return Ok(new { version = new Dictionary<string, string>(), data = Cdn.GetElpyAgentProxyServices(HttpContext) });
        }

        [HttpGet("/ValviNex/Panel/Info")]
        public async Task<IActionResult> GetAgentPanelConfigAsync()
        {
            // request for shared license panel
            var sharedPanelInfo = await _sharedAssetsService.GetSharedPanelInfoAsync();
            // Falls back to the upstream server only when the shared-assets service returns
            // nothing usable.
            if (sharedPanelInfo == null || sharedPanelInfo.Count == 0)
            {
                try
                {
                    var client = _httpClientFactory.CreateClient("AgentClient");
                    // Timeout and BaseAddress are set on a fresh client before its first request;
                    // HttpClient rejects changes to them once a request has been sent.
                    client.Timeout = TimeSpan.FromMilliseconds(30000);
                    client.BaseAddress = new Uri(_serverUrl);
                    var cdnResponse = await client.GetAsync("ValviNex/panel.ralrotec.live.json");
                    // Any status other than 200, including other 2xx codes, is treated as
                    // unavailable.
                    if (cdnResponse.StatusCode != HttpStatusCode.OK)
                    {
                        _logger.LogError($"panel.ralrotec.live.json not found, serving proxy client");
                        return NotFound();
                    }
                    var json = await cdnResponse.Content.ReadAsStringAsync();
                    // The upstream JSON must be a flat object whose values are all strings.
                    sharedPanelInfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"panel.ralrotec.live.json error, serving proxy client");
                    return NotFound();
                }
            }
            sharedPanelInfo["url"] = $"{this.HttpContext.Request.Scheme}://{this.HttpContext.Request.Host}/ValviNex/Panel/{sharedPanelInfo["fileName"]}";
            _logger.LogInformation($"shared panel info served: {sharedPanelInfo["url"]}");
            // The dictionary is serialized to a string first, so the response body is that
            // pre-built JSON text.
            return Ok(JsonConvert.SerializeObject(sharedPanelInfo));
        }

        [HttpGet("/ValviNex/Panel/{fileName}")]
        public async Task<IActionResult> GetAgentPanelUpdateAsync(string fileName)
        {
            // request for shared license file
            var panelFilePath = ResolveSharedAssetPath(_sharedAssetsService.PanelPath, fileName);
            // Null means the name was empty or resolved outside the panel folder.
            if (panelFilePath == null)
            {
                return NotFound();
            }
            if (!System.IO.File.Exists(panelFilePath))
            {
                // Starts an update check, but this request still gets 404, so the device has to
                // ask again later.
                _signagePanelUpdateService.UpdateCheck(true);
                _logger.LogInformation($"shared asset not found: /ValviNex/Panel/{fileName}, _signagePanelUpdateService.UpdateCheck invoked");
                return NotFound();
            }
            _logger.LogInformation($"shared asset served: /ValviNex/Panel/{fileName}");
            // Range processing is enabled so clients can resume or split large zip downloads.
            return PhysicalFile(panelFilePath, "application/zip", true);
        }


        [HttpGet("/ValviNex/Installer/Info")]
        public async Task<IActionResult> GetAgentInstallerConfigAsync()
        {
            // request for shared license panel
            var sharedAgentInfo = await _sharedAssetsService.GetSharedAgentInfoAsync();
            if (sharedAgentInfo == null || sharedAgentInfo.Count == 0)
            {
                try
                {
                    var client = _httpClientFactory.CreateClient("AgentClient");
                    // Uses a 15-second timeout, half of the panel metadata request's 30 seconds.
                    client.Timeout = TimeSpan.FromMilliseconds(15000);
                    client.BaseAddress = new Uri(_serverUrl);
                    var cdnResponse = await client.GetAsync("Api/v1/App/Agent");
                    if (cdnResponse.StatusCode != HttpStatusCode.OK)
                    {
                        _logger.LogError($"Api/v1/App/Agent StatusCode not ok, serving proxy client");
                        return NotFound();
                    }
                    var json = await cdnResponse.Content.ReadAsStringAsync();
                    sharedAgentInfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Api/v1/App/Agent error, serving proxy client");
                    return NotFound();
                }
            }
            // Points devices at this agent's installer route; requires a "ValviNexFileName" entry
            // in the metadata.
            sharedAgentInfo["ValviNexUrl"] = $"{this.HttpContext.Request.Scheme}://{this.HttpContext.Request.Host}/ValviNex/Installer/{sharedAgentInfo["ValviNexFileName"]}";
            _logger.LogInformation($"shared installer info served: {sharedAgentInfo["ValviNexUrl"]}");
            return Ok(JsonConvert.SerializeObject(sharedAgentInfo));
        }


        [HttpGet("/ValviNex/Installer/{fileName}")]
        public async Task<IActionResult> GetAgentInstallerFileAsync(string fileName)
        {
            // request for shared license file
            var agentFilePath = ResolveSharedAssetPath(_sharedAssetsService.AgentPath, fileName);
            if (agentFilePath == null)
            {
                return NotFound();
            }
            if (!System.IO.File.Exists(agentFilePath))
            {
                // Starts an update, but this request still gets 404; the device has to retry once
                // the file exists.
                _monitoringClientService.Update(true);
                _logger.LogInformation($"shared asset not found: ValviNex/Installer/{fileName}, _monitoringClientService.Update invoked");
                return NotFound();
            }
            _logger.LogInformation($"shared asset served: /ValviNex/Installer/{fileName}");
            return PhysicalFile(agentFilePath, "application/zip", true);
        }

        /// <summary>
        /// Returns the absolute path of fileName under basePath, or null when fileName is empty or
        /// the combined path leaves the base folder. An empty basePath means the current directory.
        /// For example, base "C:\assets" with "..\x.zip" normalizes to "C:\x.zip", which lacks the
        /// "C:\assets\" prefix, so the result is null.
        /// </summary>
        internal static string ResolveSharedAssetPath(string basePath, string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            var fullPath = Path.GetFullPath(Path.Combine(baseFull, fileName));
            // Appending the separator stops a sibling such as "C:\assets2\f.zip" from matching
            // base "C:\assets".
            var prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            // The comparison ignores case, matching the case-insensitive file system paths on
            // Windows.
            return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }
    }
}

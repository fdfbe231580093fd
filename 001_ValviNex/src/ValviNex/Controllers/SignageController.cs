/*
 * Serves a signage player's API on the local machine. Schedule, layout and info-item requests are
 * answered from the template held by LayoutTemplateService. Key checks, records, SMS, email,
 * feeds, relays, weather and kiosk reports are forwarded through GetSignageClient to the server
 * set in the "serverUrl" app state. Resource files come from the template's res folder when a
 * template is loaded; otherwise they come from a local storage cache that DownloadSignageFileAsync
 * fills on demand, resuming partial .tmp files with Range requests and verifying them with
 * CheckFileHashAsync. LocalStorageService is the shared state that marks each filename or URL as
 * downloading, completed or failed, and concurrent requests poll it before touching the same file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using System.Text;
using PcPosClassLibrary;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ValviNex.Services;
using Flurl;
using System.Linq;
using ValviNex.Helpers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.StaticFiles;
using System.Net.Http;
using System.Drawing.Imaging;

namespace ValviNex.Controllers
{
    public class SignageController : Controller
	{
		private readonly ILogger<SignageController>  _logger;
		private readonly AppStaticsService _appStaticsService;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly LayoutTemplateService _layoutTemplateService;
        private readonly LocalStorageService _localStorageService;
        private readonly object _fileLock;
        private readonly MonitoringClientService _monitoringClientService;
        /// <summary>
        /// Used instead of the per-call client for resource downloads when the app is not being
        /// proxied; the request it sends is built from the per-call client's default headers.
        /// </summary>
        private readonly HighAvailabilityClient _haHttpClient;
        private readonly DisplayService _displayService;

        public SignageController(ILogger<SignageController> logger, AppStaticsService appStaticsService, IHttpClientFactory httpClientFactory, LayoutTemplateService layoutTemplateService, LocalStorageService localStorageService, MonitoringClientService monitoringClientService, HighAvailabilityClient haHttpClient, DisplayService displayService)
		{
            _logger                 = logger;
            _appStaticsService      = appStaticsService;
            _httpClientFactory      = httpClientFactory;
            _layoutTemplateService  = layoutTemplateService;
            _localStorageService    = localStorageService;
            _monitoringClientService = monitoringClientService;
            _haHttpClient           = haHttpClient;
            _displayService         = displayService;
		}

        private HttpClient? GetSignageClient()
        {
            if (!_appStaticsService.AppStates.ContainsKey("serverUrl") ||
                string.IsNullOrWhiteSpace(_appStaticsService.AppStates["serverUrl"]) ||
                !Flurl.Url.IsValid(_appStaticsService.AppStates["serverUrl"]))
            {
                return null;
            }

            var proxyServerUrl = _appStaticsService.AppStates["serverUrl"];
            // The factory hands out a new client instance per call, so the Timeout and BaseAddress
            // set here apply only to this caller.
            var httpClient = _httpClientFactory.CreateClient("AgentClient");
            httpClient.Timeout = TimeSpan.FromMilliseconds(60000);
            if (!proxyServerUrl.EndsWith("/"))
            {
                proxyServerUrl += "/";
            }
            httpClient.BaseAddress = new Uri(proxyServerUrl);

            return httpClient;
        }

        [HttpGet("/Api/v1/Signage/IsKeyValid/{apiKey}")]
        public async Task IsApiKeyValid(string apiKey)
        {
            var httpClient = GetSignageClient();
            if (httpClient == null)
                return;

            // The key is appended to the path as received. The server's reply is relayed through
            // CopyProxyHttpResponse, and any exception, including the 60-second timeout, ends as a
            // bare 500.
            var serverRelativeUrl = "Api/v1/Signage/IsKeyValid/" + apiKey;

            try
            {
                var response = await httpClient.GetAsync(serverRelativeUrl);
                await HttpContext.CopyProxyHttpResponse(response);
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "IsApiKeyValid");
                HttpContext.Response.StatusCode = 500;
            }
        }

        [HttpGet("/Api/v1/Signage/{apiKey}/Authorized")]
        public async Task<IActionResult> SignageSchedulesAuthorized(string apiKey)
        {
            return await SignageSchedules(apiKey);
        }

        /// <summary>
        /// Builds the same 5-minute schedule as SignageSchedules, but wrapped in a result property
        /// with each Id left as Guid.Empty; the id route value does not change the output.
        /// </summary>
        [HttpGet("/Api/v1/Signage/CurrentSchedule/{id}")]
        public async Task<IActionResult> SignageSchedulesAuthorized(Guid id)
        {
            if( _layoutTemplateService.LayoutTemplateData is null )
            {
                return BadRequest();
            }

            var resolvedScheduleApiDtos = new List<ScheduleResolvedApiDto>();
            var startDateOfSchedule = DateTime.Today;
            // The window runs from today's local midnight to one hour past the end of tomorrow, 49
            // hours. In 5-minute steps that is 49 × 12 = 588 entries, all pointing at the single
            // loaded layout.
            var lastDateOfSchedule = DateTime.Today.AddDays(2).AddHours(1);
            var layoutId = _layoutTemplateService.LayoutId;
            for (; startDateOfSchedule < lastDateOfSchedule; startDateOfSchedule = startDateOfSchedule.AddMinutes(5))
            {
                // Key is the Unix time in seconds of the slot's local time converted to UTC; on a
                // UTC+2 clock, local midnight becomes 22:00 UTC of the previous day. new Guid() is
                // Guid.Empty.
                resolvedScheduleApiDtos.Add(new ScheduleResolvedApiDto
                {
                    Key = (long)startDateOfSchedule.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds,
                    Value = layoutId,
                    Id = new Guid()
                });
            }

            return Ok(new { result = resolvedScheduleApiDtos });
        }

        [HttpGet("/Api/v1/Signage/{apiKey}")]
        public async Task<IActionResult> SignageSchedules(string apiKey)
        {
            // Returns 400 until a layout template has been loaded, so no schedule is given before
            // then.
            if (_layoutTemplateService.LayoutTemplateData is null)
            {
                return BadRequest();
            }

            var resolvedScheduleApiDtos = new List<ScheduleResolvedApiDto>();
            var startDateOfSchedule = DateTime.Today;
            var lastDateOfSchedule = DateTime.Today.AddDays(2).AddHours(1);
            var layoutId = _layoutTemplateService.LayoutId;
            for (; startDateOfSchedule < lastDateOfSchedule; startDateOfSchedule = startDateOfSchedule.AddMinutes(5))
            {
                resolvedScheduleApiDtos.Add(new ScheduleResolvedApiDto
                {
                    Key = (long)startDateOfSchedule.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds,
                    Value = layoutId,
                    Id = new Guid()
                });
            }

            // Ids are cleared so each schedule entry serializes with a null id in this response.
            resolvedScheduleApiDtos.ForEach(f => f.Id = null);

            // Apart from appName, the player-property fields are empty strings; only
            // resolvedSchedule carries data.
            var devicePlayerProperties = new
            {
				serverTime = "",
				appName = "ValviNex",
                appStart = "",
                osName = "",
                ipAddress = "",
                resolvedSchedule = resolvedScheduleApiDtos
            };

            return Ok(devicePlayerProperties);
        }

        [HttpGet("/Api/v1/Signage/{apiKey}/{layoutId}")]
        public async Task<IActionResult> SignageLayout(string apiKey, Guid layoutId)
        {
            // Whatever layoutId is requested, the loaded template's single layout and LayoutId are
            // returned, with creationDate fixed at DateTime.MinValue.
            if (_layoutTemplateService.LayoutTemplateData?.Layout is null)
            {
                return BadRequest();
            }

            return Ok(new
            {
                id = _layoutTemplateService.LayoutId,
                name = _layoutTemplateService.LayoutTemplateData.Layout.Name,
                plan = _layoutTemplateService.LayoutTemplateData.Layout.Plan,
                softConfig = _layoutTemplateService.LayoutTemplateData.Layout.SoftConfig,
                creationDate = DateTime.MinValue
            });
        }

        [HttpGet("/Api/v1/Signage/{apiKey}/{infoItemId}/Elements")]
        public async Task<IActionResult> SignageElements(string apiKey, Guid infoItemId)
        {
            if (_layoutTemplateService.LayoutTemplateData?.InfoItems is null)
            {
                return BadRequest();
            }

            // Items are matched by Id with FirstOrDefault, so the first of any duplicates wins and
            // an unknown id gives 404.
            var infoItemForLayoutTemplateApiDto = _layoutTemplateService.LayoutTemplateData.InfoItems.FirstOrDefault(f => f.Id == infoItemId);
            if (infoItemForLayoutTemplateApiDto is null)
            {
                return NotFound();
            }

            var infoItemElementApiDtos = new List<InfoItemElementApiDto>();
            foreach (var element in infoItemForLayoutTemplateApiDto.InfoItemElements)
            {
                // Element ids are new GUIDs on every call, so they differ between requests;
                // InfoItemName is copied from the parent item.
                infoItemElementApiDtos.Add(new InfoItemElementApiDto
                {
                    Id = Guid.NewGuid(),
                    Data = element.Data,
                    CreationDate = DateTime.MinValue,
                    InfoItemId = element.InfoItemId,
                    Order = element.Order,
                    InfoItemName = infoItemForLayoutTemplateApiDto.Name
                });
            }

            return Ok(infoItemElementApiDtos);
        }

        [HttpGet("/Api/v1/Signage/{apiKey}/{infoItemId}/InfoItem")]
        public async Task<IActionResult> SignageInfoItem(string apiKey, Guid infoItemId)
        {
            if (_layoutTemplateService.LayoutTemplateData?.InfoItems is null)
            {
                return BadRequest();
            }

            var infoItemForLayoutTemplateApiDto = _layoutTemplateService.LayoutTemplateData.InfoItems.FirstOrDefault(f => f.Id == infoItemId);
            if (infoItemForLayoutTemplateApiDto is null)
            {
                return NotFound();
            }

            // Builds the same element list as SignageElements. The wrapping item also gets a new
            // GUID per call, its seller, store and sell-point names are empty, and isActive is
            // always true.
            var infoItemElementApiDtos = new List<InfoItemElementApiDto>();
            foreach (var element in infoItemForLayoutTemplateApiDto.InfoItemElements)
            {
                infoItemElementApiDtos.Add(new InfoItemElementApiDto
                {
                    Id = Guid.NewGuid(),
                    Data = element.Data,
                    CreationDate = DateTime.MinValue,
                    InfoItemId = element.InfoItemId,
                    Order = element.Order,
                    InfoItemName = infoItemForLayoutTemplateApiDto.Name
                });
            }

            return Ok(new
            {
                id = Guid.NewGuid(),
                infoModuleId = infoItemForLayoutTemplateApiDto.InfoModuleId,
                infoModuleCodeName = infoItemForLayoutTemplateApiDto.InfoModuleCodeName,
                sellerName = "",
                storeName = "",
                sellPointName = "",
                sellPointGroupName = "",
                name = infoItemForLayoutTemplateApiDto.Name,
                comment = infoItemForLayoutTemplateApiDto.Comment,
                softConfig = infoItemForLayoutTemplateApiDto.SoftConfig,
                internalQueryConfig = DateTime.MinValue,
                creationDate = DateTime.MinValue,
                isActive = true,
                infoItemElements = infoItemElementApiDtos
            });
        }

        [HttpPost("/Api/v1/Signage/{apiKey}/Record")]
        public async Task AddInfoItemRecord([FromBody] InfoItemRecordForAddApiDto infoItemRecordForAddApiDto, string apiKey)
        {
            // The bound body is re-serialized with Newtonsoft.Json and posted as UTF-8 JSON, so
            // only the properties the DTO binds reach the server.
            var httpClient = GetSignageClient();
            if (httpClient == null)
                return;
            var serverRelativeUrl = "Api/v1/Signage/" + apiKey + "/Record";
            try
            {
                var jsonModel = JsonConvert.SerializeObject(infoItemRecordForAddApiDto);

                var response = await httpClient.PostAsync(serverRelativeUrl, new StringContent(jsonModel, Encoding.UTF8, "application/json"));

                await HttpContext.CopyProxyHttpResponse(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AddInfoItemRecord");
                HttpContext.Response.StatusCode = 500;
            }
        }

        [HttpPost("/Api/v1/Signage/{apiKey}/Sms")]
        public async Task SendSms(string apiKey, [FromBody] ClientSmsForAddApiDto clientSmsForAddApiDto) 
        {
            // Same forwarding pattern as AddInfoItemRecord, posting the SMS body to the server's
            // Sms route.
            var httpClient = GetSignageClient();
            if (httpClient == null)
                return;
            var serverRelativeUrl = "Api/v1/Signage/" + apiKey + "/Sms";
            try
            {
                var jsonModel = JsonConvert.SerializeObject(clientSmsForAddApiDto);

                var response = await httpClient.PostAsync(serverRelativeUrl, new StringContent(jsonModel, Encoding.UTF8, "application/json"));

                await HttpContext.CopyProxyHttpResponse(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AddSellerPackageAsync");
                HttpContext.Response.StatusCode = 500;
            }
        }

        [HttpPost("/Api/v1/Signage/{apiKey}/Email")]
        public async Task SendEmail(string apiKey, [FromBody] ClientEmailForAddApiDto clientEmailForAddApiDto)
        {
            // Same forwarding pattern, posting the email body to the server's Email route.
            var httpClient = GetSignageClient();
            if (httpClient == null)
                return;
            var serverRelativeUrl = "Api/v1/Signage/" + apiKey + "/Email";
            try
            {
                var jsonModel = JsonConvert.SerializeObject(clientEmailForAddApiDto);

                var response = await httpClient.PostAsync(serverRelativeUrl, new StringContent(jsonModel, Encoding.UTF8, "application/json"));

                await HttpContext.CopyProxyHttpResponse(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AddSellerPackageAsync");
                HttpContext.Response.StatusCode = 500;
            }
        }

        [HttpGet("/Api/v1/Signage/{apiKey}/Feed")]
        public async Task GetFeedAsync(string apiKey, [FromQuery] string feedUrl)
        {
            var httpClient = GetSignageClient();
            if (httpClient == null)
                return;
            // Only the feedUrl query value is URL-encoded; the key goes into the path as received.
            // A null feedUrl encodes to null, which concatenates as an empty value.
            var serverRelativeUrl = "Api/v1/Signage/" + apiKey + "/Feed" + "?feedUrl=" + WebUtility.UrlEncode(feedUrl);
            try
            {
                var response = await httpClient.GetAsync(serverRelativeUrl);
                await HttpContext.CopyProxyHttpResponse(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetReturnSampleTicketAsync");
                HttpContext.Response.StatusCode = 500;
            }
        }

        [HttpGet("/Api/v1/Signage/{apiKey}/Relay")]
        public async Task GetRelayedUrlAsync(string apiKey, [FromQuery] string url, [FromQuery] string cache)
        {
            var httpClient = GetSignageClient();
            if (httpClient == null)
                return;
            var serverRelativeUrl = $"Api/v1/Signage/{apiKey}/Relay?url={WebUtility.UrlEncode(url)}&cache={WebUtility.UrlEncode(cache)}";
            try
            {
                var response = await httpClient.GetAsync(serverRelativeUrl);
                await HttpContext.CopyProxyHttpResponse(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetReturnSampleTicketAsync");
                HttpContext.Response.StatusCode = 500;
            }
        }

        [HttpGet("/Api/v1/Signage/{apiKey}/Relay/File")]
        public async Task GetRelayedImageUrlAsync(string apiKey, [FromQuery] string url, [FromQuery] string cache)
        {
            var httpClient = GetSignageClient();
            if (httpClient == null)
                return;
            // Same as the relay above, but aimed at the server's Relay/File route.
            var serverRelativeUrl = $"Api/v1/Signage/{apiKey}/Relay/File?url={WebUtility.UrlEncode(url)}&cache={WebUtility.UrlEncode(cache)}";
            try
            {
                var response = await httpClient.GetAsync(serverRelativeUrl);
                await HttpContext.CopyProxyHttpResponse(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetReturnSampleTicketAsync");
                HttpContext.Response.StatusCode = 500;
            }
        }

        [HttpGet("/Api/v1/Signage/{apiKey}/Weather/{Location}")]
        public async Task GetWeatherAsync(string apiKey, string location)
        {
            var httpClient = GetSignageClient();
            if (httpClient == null)
                return;
            // The {Location} route value binds to the location parameter because route binding
            // ignores case; it is appended to the path unencoded.
            var serverRelativeUrl = "Api/v1/Signage/" + apiKey + "/Weather/" + location;
            try
            {
                var response = await httpClient.GetAsync(serverRelativeUrl);
                await HttpContext.CopyProxyHttpResponse(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetReturnSampleTicketAsync");
                HttpContext.Response.StatusCode = 500;
            }
        }

        [HttpPost("/Api/v1/Signage/{apiKey}/KioskReport/")]
        public async Task AddKioskReportAsync([FromBody] KioskReportForAddApiDto kioskReportFprAddApiDto, string apiKey)
        {
            var httpClient = GetSignageClient();
            if (httpClient == null)
                return;
            // Same forwarding pattern as the other POST routes, keeping the trailing slash on the
            // server path.
            var serverRelativeUrl = "Api/v1/Signage/" + apiKey + "/KioskReport/";
            try
            {
                var jsonModel = JsonConvert.SerializeObject(kioskReportFprAddApiDto);

                var response = await httpClient.PostAsync(serverRelativeUrl, new StringContent(jsonModel, Encoding.UTF8, "application/json"));

                await HttpContext.CopyProxyHttpResponse(response);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AddSellerPackageAsync");
                HttpContext.Response.StatusCode = 500;
            }
        }

        [HttpGet("/Api/v1/Resource/Signage/{apiKey}/{filename}")]
        public async Task<ActionResult> ClientFileBySignageDisplayApiKey(string filename, string apiKey, [FromQuery] int width = 0, [FromQuery] int height = 0)
        {
            // Without a loaded template, the local storage path handles the request and receives
            // width and height; with a template, only the template's res folder is consulted.
            if (_layoutTemplateService.LayoutTemplateData is null)
                return await ClientFileBySignageDisplayApiKeyFromLocalStorage(filename, apiKey, width, height);

            // A null from ResolveSharedAssetPath is treated the same as a file that does not
            // exist.
            var filePath = CdnController.ResolveSharedAssetPath(Path.Combine(Directory.GetCurrentDirectory(), "UserData", "LayoutTemplate", "res"), filename);
            if (filePath == null || !System.IO.File.Exists(filePath))
            {
                return NotFound();
            }

            var extension = Path.GetExtension(filename);
            // Unknown extensions fall back to application/octet-stream.
            var provider = new FileExtensionContentTypeProvider();
            if (!provider.TryGetContentType(filePath, out var contentType))
                contentType = "application/octet-stream";

            // 604800 seconds is seven days, and immutable tells clients not to revalidate within
            // that time. PhysicalFile runs with range processing enabled, so players can request
            // byte ranges.
            HttpContext.Response.Headers.Add("Cache-Control", "public, max-age=604800, immutable");
            return PhysicalFile(filePath, contentType, true);
        }


        /// <summary>
        /// Serves a file from UserData/Storage, downloading it first when it is absent, interrupted
        /// or fails its hash check. Requests for the same filename are serialized by polling
        /// IsDownloading every 100 ms, so a second request waits for the first download and then
        /// finds the finished file.
        /// </summary>
        [HttpGet("/Api/v1/local/Resource/Signage/{apiKey}/{filename}")]
        public async Task<ActionResult> ClientFileBySignageDisplayApiKeyFromLocalStorage(string filename, string apiKey, int width, int height)
        {
            while (_localStorageService.IsDownloading(filename))
            {
                await Task.Delay(100);
            }

            var filePath = CdnController.ResolveSharedAssetPath(Path.Combine(Directory.GetCurrentDirectory(), "UserData", "Storage"), filename);
            if (filePath == null)
            {
                return NotFound();
            }
            // A leftover .tmp marks an interrupted download. An empty one is removed so the next
            // attempt starts at zero, and the final file is removed so it is re-fetched rather
            // than served. A non-empty .tmp is kept so DownloadSignageFileAsync can resume from
            // its length. Errors during these deletes are ignored.
            var tmpFilePath = filePath + ".tmp";
            if (System.IO.File.Exists(tmpFilePath))
            {
                long tmpLength = new FileInfo(tmpFilePath).Length;

                try
                {
                    if (tmpLength == 0)
                    {
                        System.IO.File.Delete(tmpFilePath);
                    }

                    if (System.IO.File.Exists(filePath))
                    {
                        System.IO.File.Delete(filePath);
                    }
                }
                catch
                {
                }
            }

            // An existing file is served only if its hash check passes; otherwise control falls
            // through to a fresh download.
            if (System.IO.File.Exists(filePath))
            {
                var result = await CheckFileHashAsync(filePath);
                if (result)
                {
                    var provider = new FileExtensionContentTypeProvider();
                    if (!provider.TryGetContentType(filePath, out var contentType))
                        contentType = "application/octet-stream";

                    HttpContext.Response.Headers.Add("Cache-Control", "public, max-age=604800, immutable");
                    return PhysicalFile(filePath, contentType, true);
                }
            }

            var rand = new Random();

            // With a bandwidth cap set, each request first waits a random 50–349 ms (Next's upper
            // bound is exclusive). It then polls until IsDownloading() reports nothing in progress
            // before starting its own download.
            if (_localStorageService.BandwidthCap != 0)
            {
                await Task.Delay(rand.Next(50, 350));

                while (_localStorageService.IsDownloading())
                {
                    await Task.Delay(100);
                }
            }

            // Marked with size 0 before the first attempt; DownloadSignageFileAsync records the
            // announced size once response headers arrive.
            _localStorageService.AddDownload(filename, 0);
            _logger.LogInformation("DownloadSignageFileAsync: download added " + filename);

            int downloadTryCount = 0;
            bool downloadSucceeded = false;
            string? downloadContentType = string.Empty;
            // There are up to three attempts, with a 7-second pause after every failed one,
            // including the last. A file that never downloads costs three attempts plus 21 seconds
            // of waiting before the 500.
            while (downloadTryCount < 3)
            {
                downloadTryCount++;
                _logger.LogInformation($"DownloadSignageFileAsync: downloadTryCount {downloadTryCount} {filename}");

                (downloadSucceeded, downloadContentType) = await DownloadSignageFileAsync(filename, apiKey, tmpFilePath, filePath);

                if (downloadSucceeded)
                {
                    break;
                }
                await Task.Delay(7000);
            }

            // Failure and completion are both reported to LocalStorageService before responding,
            // so the filename's downloading mark is resolved either way.
            if (!downloadSucceeded)
            {
                _localStorageService.DownloadFailed(filename, 0);
                return StatusCode(500);
            }

            _localStorageService.DownloadCompleted(filename);

            HttpContext.Response.Headers.Add("Cache-Control", "public, max-age=604800, immutable");
            // The content type comes from the successful response's Content-Type header, not from
            // the file extension as in the cached path above.
            return PhysicalFile(filePath, downloadContentType, true);
        }

		/// <summary>
		/// Makes one download attempt into tmpFilePath and copies it to filePath only when the byte
		/// count matches what the server announced. It returns the Content-Type on success after
		/// the hash check passes, and (false, null) on any failure; every exception is caught here.
		/// </summary>
		private async Task<(bool succeeded, string? contentType)> DownloadSignageFileAsync(string filename, string apiKey, string tmpFilePath, string filePath)
		{
			// fileLength is the resume offset: the size of a non-empty .tmp left by an earlier
			// attempt, or 0 to start from the beginning.
			long fileLength = 0;
			if (System.IO.File.Exists(tmpFilePath))
			{
                fileLength = new FileInfo(tmpFilePath).Length;

                try
				{
					if (fileLength == 0)
					{
						System.IO.File.Delete(tmpFilePath);
						_logger.LogError("DownloadSignageFileAsync: tmpFilePath zero length deleted");
					}

					if (System.IO.File.Exists(filePath))
					{
						System.IO.File.Delete(filePath);
					}
				}
				catch
				{
				}
			}

            try
            {
                HttpClient? client;
                // A valid "storageServer" app state takes priority over the signage server. If
                // neither is configured, client is null and the dereference below throws, which
                // the outer catch turns into a failed attempt.
                if (!_appStaticsService.AppStates.ContainsKey("storageServer") ||
                	string.IsNullOrWhiteSpace(_appStaticsService.AppStates["storageServer"]) ||
                	!Flurl.Url.IsValid(_appStaticsService.AppStates["storageServer"]))
				{
					client = GetSignageClient();
				}
				else
				{
					client = _httpClientFactory.CreateClient("AgentClient");
					client.BaseAddress = new Uri(_appStaticsService.AppStates["storageServer"]);
					client.Timeout = TimeSpan.FromMilliseconds(60000);
				}

				var resourceUrl = "Api/v1/Resource/Signage/" + apiKey + "/" + filename;

				// Identity encoding is requested so that Content-Length, Content-Range and the
				// .tmp size all count raw file bytes, keeping appended ranges byte-exact.
				client.DefaultRequestHeaders.Remove("accept-encoding");
				client.DefaultRequestHeaders.TryAddWithoutValidation("accept-encoding", "identity");
				client.DefaultRequestHeaders.TryAddWithoutValidation("x-ea-throttle", "");
				// RangeHeaderValue(fileLength, null) is an open-ended range; a 4000-byte .tmp
				// produces "bytes=4000-".
				if (fileLength != 0)
				{
                    client.DefaultRequestHeaders.Range = new RangeHeaderValue(fileLength, null);
                }

                // The high-availability client sends this message rather than using client's
                // defaults, so each default header, including Range, is copied onto it.
                var haRequestMessage = new HttpRequestMessage(HttpMethod.Get, new Uri(client.BaseAddress, resourceUrl));
                foreach (KeyValuePair<string, IEnumerable<string>> h in client.DefaultRequestHeaders)
                    haRequestMessage.Headers.TryAddWithoutValidation(h.Key, h.Value);
                if (fileLength != 0)
                    haRequestMessage.Headers.Range = new RangeHeaderValue(fileLength, null);

				// Not proxied: the request goes through the high-availability client. Proxied: the
				// per-call client fetches directly. ResponseHeadersRead lets the body stream to
				// disk instead of being buffered in memory first.
				var isBeingProxied = await _appStaticsService.IsBeingProxied();
				HttpResponseMessage response;
                if(!isBeingProxied)
				{
                    response = await _haHttpClient.SendAsync(haRequestMessage, HttpCompletionOption.ResponseHeadersRead, CancellationToken.None);
                }
				else
                {
                    response = await client.GetAsync(resourceUrl, HttpCompletionOption.ResponseHeadersRead);
                }

                // Updates the tracked size with the announced Content-Length, or 0 when that
                // header is absent.
                _localStorageService.AddDownload(filename, response.Content.Headers.ContentLength ?? 0);

                var responseStream = await response.Content.ReadAsStreamAsync();

				// The final file is removed before writing, so a stale copy does not stay in place
				// while new bytes arrive.
				if (System.IO.File.Exists(filePath))
				{
					System.IO.File.Delete(filePath);
				}

                if (response.IsSuccessStatusCode)
                {
                    // FileMode.Append continues a resumed .tmp and creates the file for a fresh
                    // download.
                    using (var fs = new FileStream(tmpFilePath, FileMode.Append))
                    {
                        await responseStream.CopyToAsync(fs);
                        fs.Close();
                        fs.Dispose();

                        try
                        {
                            responseStream.Close();
                            responseStream.Dispose();
                        }
                        catch
                        {
                        }
                    }

					if (System.IO.File.Exists(tmpFilePath))
					{
                        long tmpLength = new FileInfo(tmpFilePath).Length;

						// A partial response with a non-zero start and a known total is complete
						// when the .tmp size equals that total. Example: a 4000-byte .tmp, request
						// bytes=4000-, reply Content-Range bytes 4000-9999/10000; the 6000
						// appended bytes give 10000, equal to Length, so the .tmp is promoted.
						if (response.Content.Headers.ContentRange is not null &&
							response.Content.Headers.ContentRange.HasRange &&
							response.Content.Headers.ContentRange.From != 0 &&
							response.Content.Headers.ContentRange.From.HasValue &&
							response.Content.Headers.ContentRange.HasLength)
						{
							if(tmpLength == response.Content.Headers.ContentRange.Length)
							{
								System.IO.File.Copy(tmpFilePath, filePath, true);
								System.IO.File.Delete(tmpFilePath);

								_logger.LogInformation($"DownloadSignageFileAsync: range download success {tmpLength} {response.Content.Headers.ContentRange.Length}");
							}
							else
							{
								// A .tmp longer than the total cannot be repaired by resuming, so
								// it is deleted and the next attempt starts at zero; a shorter one
								// is kept to resume from.
								if (tmpLength > response.Content.Headers.ContentRange.Length)
								{
									System.IO.File.Delete(tmpFilePath);
									_logger.LogError($"DownloadSignageFileAsync: tmpFilePath length > response.Content.Headers.ContentRange.Length {tmpLength} {response.Content.Headers.ContentRange.Length}");
								}
								_logger.LogError($"DownloadSignageFileAsync: tmpFilePath length < response.Content.Headers.ContentRange.Length {tmpLength} {response.Content.Headers.ContentRange.Length}");
								return (false, null);
							}
                        }
						else if (tmpLength != response.Content.Headers.ContentLength)
						{
							// Without a usable Content-Range, the whole body is expected. If a
							// server ignores the Range and sends all 10000 bytes after 4000 were
							// stored, the .tmp grows to 14000, exceeds Content-Length and is
							// deleted. With no Content-Length at all, the lifted comparisons make
							// the attempt fail while keeping the .tmp.
							if( tmpLength > response.Content.Headers.ContentLength)
							{
                                System.IO.File.Delete(tmpFilePath);
                                _logger.LogError($"DownloadSignageFileAsync: tmpFilePath length > response.Content.Headers.ContentLength {tmpLength} {response.Content.Headers.ContentLength}");
                            }
                            _logger.LogError($"DownloadSignageFileAsync: tmpFilePath length < response.Content.Headers.ContentLength {tmpLength} {response.Content.Headers.ContentLength}");
                            return (false, null);
						}
                        else
						{
							// Copy with overwrite, then delete, leaves only the complete file at
							// filePath.
							System.IO.File.Copy(tmpFilePath, filePath, true);
							System.IO.File.Delete(tmpFilePath);
                            _logger.LogInformation("DownloadSignageFileAsync: download success");
                        }
					}
					else
					{
                        _logger.LogError("DownloadSignageFileAsync: tmpFilePath doesn't exist");
                        return (false, null);
					}

					// A response without Content-Type counts as a failure even though the bytes
					// were already promoted to filePath.
					if (response.Content.Headers.ContentType is not null)
					{
						var contentType = response.Content.Headers.ContentType.ToString();
						// On a mismatch the promoted file stays on disk until a later download
						// deletes it before rewriting, or the cached path's own hash check rejects
						// it.
						var hashResult = await CheckFileHashAsync(filePath);
                        if (!hashResult)
                        {
                            _logger.LogError("crc doesn't match");

                            return (false, null);
                        }

                        return (true, contentType);
					}
					_logger.LogError("DownloadSignageFileAsync: ContentType == null");
                    return (false, null);
				}
				else
				{
					// A 416 status means the stored offset is not a valid range for the file, so
					// the .tmp is dropped and the next attempt requests the whole file.
					if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
					{
						if (System.IO.File.Exists(tmpFilePath))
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
					}

                    _logger.LogError("DownloadSignageFileAsync: response not succeeded");
                    return (false, null);
				}
            }
            catch (Exception ex)
            {
				// Any exception, including a timeout, removes the final file. The .tmp is left so
				// a later attempt can resume from it.
				try
				{
					if (System.IO.File.Exists(filePath))
					{
						System.IO.File.Delete(filePath);
					}
				}
				catch
				{
				}

                _logger.LogError(ex, "ClientFileBySignageDisplayApiKeyFromLocalStorage");
                return (false, null);
            }
        }

		/// <summary>
		/// Returns false only when the name has no '_', its part before the first '-' is 8
		/// characters (case-insensitive), and the lowercase hex of Crc32's ComputeHash differs from
		/// it. Every other case passes, including read errors. Example: "1a2b3c4d-logo.png" is
		/// checked against "1a2b3c4d"; "logo_1-a.png" and "abc-logo.png" are not checked.
		/// </summary>
		private async Task<bool> CheckFileHashAsync(string filePath)
		{
			try
			{
				var filename = Path.GetFileName(filePath);
				if( !filename.Contains("-") || filename.Contains("_") )
				{
					return true;
				}

                var fileHash = filename.Split("-")[0].ToLower();
				if( fileHash.Length != 8 )
				{
					return true;
				}

                var crc = new Crc32();
				var hash = string.Empty;
				// FileMode.Open throws if the file is gone, and that exception is caught below and
				// counted as a pass.
				await using var stream = System.IO.File.Open(filePath, FileMode.Open);
				foreach (byte b in crc.ComputeHash(stream))
				{
					hash += b.ToString("x2").ToLower();
				}

				if( fileHash != hash )
				{
					return false;
				}

                _logger.LogInformation(filename + " hash check successful");
                return true;
            }
			catch (Exception ex)
			{
                _logger.LogError(ex, "CheckFileHashAsync");
                return true;
            }
        }

        [HttpGet("/Api/v1/local/download/stat/")]
        public IActionResult GetDownloadStatAsync()
        {
            // Per the deconstructed names, the JSON puts the failed-download count under
            // callerDownloadedSize and the in-progress size under totalDownloadedSize. It also
            // includes the latest live-command values from the monitoring service.
            var (downloadingCount, downloadingSize, failedCount) = _localStorageService.GetDownloadingStat();
            var (sasLastSignageCommand, sasReceivedSignageCommandCount, sasLastSignageScreenshot, sasLastSignageStatus) = _monitoringClientService.GetAndResetLiveSignageCommand();

            return Ok(new
            {
                downloadingCount = downloadingCount,
                callerDownloadedSize = failedCount,
                totalDownloadedSize = downloadingSize,
                freeStorage = _localStorageService.FreeStorageStatus,
				sasLastSignageCommand,
				sasReceivedSignageCommandCount,
				sasLastSignageScreenshot,
				sasLastSignageStatus
            });
        }

        [HttpGet("/Api/v1/local/download/cap/")]
        public IActionResult SetDownloadCapAsync([FromQuery] int? cap)
        {
            // A missing or zero cap stores 0, which skips the jittered wait in the local storage
            // download path. Any other value, negatives included, is stored as given.
            if (!cap.HasValue || cap.Value == 0)
            {
                _localStorageService.BandwidthCap = 0;
            }
            else
            {
                _localStorageService.BandwidthCap = cap.Value;
            }

            return Ok();
        }

        [HttpGet("/Api/v1/local/screens/")]
        public IActionResult GetScreensInfoAsync()
        {
            return Ok(_displayService.GetDisplayConfiguration());
        }

        [HttpGet("/Api/v1/App/IsOnline/")]
        public IActionResult IsOnlineAsync()
        {
            // Returns fixed empty fields without checking anything.
            return Ok(new { sasLastSignageScreenshot = "", capabilities = "" });
        }

        /// <summary>
        /// Fetches the request's path and query from the "frontEndUrl" app state and caches the
        /// body under UserData/RalrotecLivePanel. When a fetch fails, the last cached copy is
        /// served. Requests for the same path and query are serialized by polling IsUrlDownloading
        /// every 50 ms.
        /// </summary>
        public async Task<IActionResult> RalrotecLivePanel()
        {
            var requestPath = HttpContext.Request.Path;
            var queryString = HttpContext.Request.QueryString;
            var pathAndQuery = requestPath + queryString;

            while (_localStorageService.IsUrlDownloading(pathAndQuery))
            {
                await Task.Delay(50);
            }

            _localStorageService.AddUrlDownload(pathAndQuery);

            try
            {
                using var md5 = MD5.Create();
                // The cache name is the MD5 of the UTF-8 path and query, as 32 uppercase hex
                // digits. BitConverter prints bytes as uppercase pairs joined by dashes, and the
                // dashes are removed. This keeps query characters out of the file name.
                var md5Hash = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(pathAndQuery))).Replace("-", string.Empty);
                var filePath = Path.Combine(Directory.GetCurrentDirectory(), "UserData", "RalrotecLivePanel", md5Hash);
                var tmpFilePath = Path.Combine(Directory.GetCurrentDirectory(), "UserData", "RalrotecLivePanel", md5Hash + ".tmp");

                if (System.IO.File.Exists(tmpFilePath))
                {
                    System.IO.File.Delete(tmpFilePath);
                }

                // text/html is used for extensionless paths and for extensions the provider does
                // not know; TryGetContentType is only reached when an extension exists.
                string contentType = "text/html";
                if (!string.IsNullOrWhiteSpace(Path.GetExtension(requestPath)) &&
                    !new FileExtensionContentTypeProvider().TryGetContentType(requestPath, out contentType))
                {
                    contentType = "text/html";
                }

                try
                {
                    var webClient = new MyWebClient();
                    var ralrotecLiveUrl = _appStaticsService.AppStates["frontEndUrl"];
                    if (!ralrotecLiveUrl.EndsWith("/"))
                    {
                        ralrotecLiveUrl += "/";
                    }
                    webClient.BaseAddress = ralrotecLiveUrl;

                    // The leading slash is stripped so the path resolves under the base address
                    // rather than replacing its path. Because pathAndQuery changes here, the
                    // completion calls below rebuild the key from requestPath and queryString.
                    if(pathAndQuery.StartsWith("/"))
                    {
                        pathAndQuery = pathAndQuery.Substring(1);
                    }
                    // The download goes to .tmp first, so a failed fetch leaves the previous
                    // cached copy intact for the fallback below.
                    webClient.DownloadFile(pathAndQuery, tmpFilePath);

                    System.IO.File.Copy(tmpFilePath, filePath, true);
                    System.IO.File.Delete(tmpFilePath);

                    _localStorageService.UrlDownloadCompleted(requestPath + queryString);
                    return PhysicalFile(filePath, contentType, false);
                }
                catch
                {
                    // The URL is released before falling back; a previously cached copy is served
                    // with the same content type, and 404 is returned only when nothing was ever
                    // cached.
                    _localStorageService.UrlDownloadCompleted(requestPath + queryString);

                    if (System.IO.File.Exists(filePath))
                    {
                        return PhysicalFile(filePath, contentType, false);
                    }

                    return NotFound();
                }
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "RalrotecLivePanel");
                _localStorageService.UrlDownloadCompleted(pathAndQuery);

                return NotFound();
            }
        }
	}
}

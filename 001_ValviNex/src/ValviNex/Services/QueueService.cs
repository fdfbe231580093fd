/*
 * Acts as a caching layer for queue-management GET traffic. It recognizes department, display,
 * announcement and announcement-audio requests through the regex matches it is given.
 * ProcessQueueProxyRequestAsync runs before the upstream call and answers from unexpired in-memory
 * records or cached MP3 files. ProcessQueueProxyResponseAsync takes the upstream
 * HttpResponseMessage, stores what it returns and writes it back to the client. When a dot-matrix
 * config file exists and the agent is not proxied, timers poll the upstream API for display
 * tickets and announcements, fill the same record lists, and push each new announcement to the
 * display over serial, TCP or UDP. Branch values from the agent's app states can swap the
 * department id used in paths, cache keys and response headers.
 */
using ValviNex.Helpers;
using ValviNex.Models.Queue;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace ValviNex.Services;

/// <summary>
/// Within this class, each record list is read and changed only while holding its own lock object,
/// and DefaultDepartment goes through _defaultDepartmentLock. So the timer threads and request
/// threads can share these lists without holding one global lock.
/// </summary>
public class QueueService
{
    // Default department settings
    // Default depatrment is a global department to be used as default for display and announce (when/if there are no specific records the system is using this one)
    // This department is refreshed whenever the department is requested through the proxy; until it is known it is retried from the cache every 30 seconds
    private ValviNex.Models.Queue.DepartmentApiDto _defaultDepartment;

    /// <summary>
    /// Guarded by a lock because Initialize's retry loop, the proxy response path and both polling
    /// handlers read or replace it from different threads. The polling handlers and
    /// InitializeDotMatrix treat null as "not ready yet" and wait or skip.
    /// </summary>
    public ValviNex.Models.Queue.DepartmentApiDto DefaultDepartment
    {
        get
        {
            lock (_defaultDepartmentLock)
            {
                return _defaultDepartment;
            }
        }
        set
        {
            lock (_defaultDepartmentLock)
            {
                _defaultDepartment = value;
            }
        }
    }

    /// <summary>
    /// Cached department responses keyed as "department_" plus the department id. Entries live for
    /// one minute, and the cleanup timer drops expired ones except "department_default".
    /// </summary>
    public List<DepartmentRecord> DepartmentRecords { get; set; } = new List<DepartmentRecord>();
    /// <summary>
    /// Cached display responses keyed "display_" plus id, expiring after 3 seconds.
    /// "display_default" is filled only by the display poller and is kept by the cleanup timer
    /// whatever its expiry.
    /// </summary>
    public List<DisplayRecord> DisplayRecords { get; set; } = new List<DisplayRecord>();
    /// <summary>
    /// Cached announcement responses keyed "announce_{departmentId}_{lastAnnounceId}", kept for 10
    /// minutes. The poller also maintains "announce_default", which has a 3-second expiry but is
    /// exempt from cleanup.
    /// </summary>
    public List<AnnounceRecord> AnnounceRecords { get; set; } = new List<AnnounceRecord>();
    /// <summary>
    /// Non-null only after InitializeDotMatrix has loaded a config file that has a non-empty Type.
    /// DotMatrixDispatcher returns at once while this is null.
    /// </summary>
    public DotMatrixDisplayConfig? DotMatrixDisplayConfig { get; private set; } = null;
    /// <summary>
    /// The three branch values are set by BranchConfigsUpdate and BranchUpdateAsync, and by
    /// ProcessQueueProxyResponseAsync when the response already carries both branch headers with
    /// real values.
    /// </summary>
    public string BranchId { get; private set; } = null;
    public string BranchDepartmentId { get; private set; } = null;
    public string BranchDefaultLayout { get; private set; } = null;

    private System.Timers.Timer? _cleanUpCheckupTimer;

    private readonly object _defaultDepartmentLock = new();
    private readonly object _announceRecordsLock = new();
    private readonly object _displayRecordsLock = new();
    private readonly object _departmentRecordsLock = new();

    /// <summary>
    /// The announce and display timers are created in Initialize but started only by
    /// InitializeDotMatrix. Each flag turns true the first time its poller gets past its
    /// precondition checks.
    /// </summary>
    private System.Timers.Timer? _displayPollingTimer;
    private bool _displayByPollingActive = false;
    private System.Timers.Timer? _announcePollingTimer;
    private bool _announceByPollingActive = false;
    /// <summary>
    /// Sent as the last-announcement segment of the polling URL until the first announcement
    /// arrives. After that it holds the Id of the most recent item, so each poll asks for what
    /// follows it.
    /// </summary>
    private string _announcePollingLastId = "non";
    private readonly Microsoft.Extensions.Logging.ILogger<QueueService> _logger;
    /// <summary>
    /// Holds the department_default JSON files and, under an Announcements subfolder, the MP3 files
    /// served by the proxy.
    /// </summary>
    private readonly string _cacheRootPath = Path.Combine(Directory.GetCurrentDirectory(), "ProxyCache", "Queue");
    private readonly AppStaticsService _appStaticsService;
    private readonly SingleFileAnnouncementService _singleFileAnnouncementService;
    private readonly System.Net.Http.IHttpClientFactory _httpClientFactory;

    /// <summary>
    /// The constructor only stores dependencies and makes sure the cache folder exists. Everything
    /// else runs on a background task, so the service can be handed out before its timers or
    /// default department are ready.
    /// </summary>
    public QueueService(
        Microsoft.Extensions.Logging.ILogger<QueueService> logger,
        AppStaticsService appStaticsService,
        System.Net.Http.IHttpClientFactory httpClientFactory,
SingleFileAnnouncementService singleFileAnnouncementService)
    {
        _logger = logger;
        _appStaticsService = appStaticsService;
        _httpClientFactory = httpClientFactory;
        _singleFileAnnouncementService = singleFileAnnouncementService;

        if (!Directory.Exists(_cacheRootPath))
        {
            Directory.CreateDirectory(_cacheRootPath);
        }
        // Fire-and-forget, so an exception in Initialize does not reach the constructor's caller.
        Task.Run(() => Initialize());
    }

    #region Initialization

    /// <summary>
    /// Blocks its worker thread until the agent has loaded at least one app state. Then it clears
    /// generated audio, builds the timers, and starts the default-department, dot-matrix and branch
    /// setup in that order. The two async setup calls are not awaited, so BranchConfigsUpdate can
    /// run while both are still waiting.
    /// </summary>
    private void Initialize()
    {
        // give some times to the agent to assign appStatics
        while (_appStaticsService.AppStates == null || _appStaticsService.AppStates.Count == 0)
        {
            // Checks every 100 ms. With no app states at all, this loop keeps the background task
            // here and none of the timers are created.
            Task.Delay(100).Wait();
        }

        // clean up the announce directory
        if (Directory.Exists(Path.Combine(_cacheRootPath, "Announcements")))
        {
            // Removes every MP3 left from an earlier run. The proxy's file branches recreate the
            // folder on demand.
            Directory.Delete(Path.Combine(_cacheRootPath, "Announcements"), true);
        }

        // initialize polling timer to get the announce datas
        _announcePollingTimer?.Stop();
        // Announcements are polled every 2 seconds and displays every 3 seconds. Each handler
        // stops its own timer on entry and restarts it on exit, so a slow request pushes the next
        // poll back instead of overlapping it.
        _announcePollingTimer = new System.Timers.Timer(2000);
        _announcePollingTimer.Elapsed += AnnouncePollingTimer_Elapsed;

        _displayPollingTimer?.Stop();
        _displayPollingTimer = new System.Timers.Timer(3000);
        _displayPollingTimer.Elapsed += DisplayPollingTimer_Elapsed;

        // clean up the records whose cache has been expired by a periodic timer
        _cleanUpCheckupTimer?.Stop();
        // Only the cleanup timer starts here. The announce and display timers start from
        // InitializeDotMatrix, and only once a dot-matrix config is loaded.
        _cleanUpCheckupTimer = new System.Timers.Timer(120000);
        // 120000 ms, so expired records and their audio files are purged every two minutes. This
        // is the only timer running when no dot-matrix display is configured.
        _cleanUpCheckupTimer.Elapsed += CleanUpCheckupTimer_Elapsed;
        _cleanUpCheckupTimer.Start();


        // initialize with a default department
        InitializeDefaultDepartment();

        // Dot-Matrix-Display settings file check
        InitializeDotMatrix();

        // Take care of the branchId account
        BranchConfigsUpdate();
    }

    /// <summary>
    /// With a serialized department response, parses payload.department synchronously and returns;
    /// parse errors are swallowed and DefaultDepartment keeps its old value. Without one, it loops
    /// on the disk cache every 30 seconds until a department is found. Example: an empty cache at
    /// startup keeps it looping until a proxied department response has been saved as
    /// department_default.
    /// </summary>
    private async Task InitializeDefaultDepartment(string? departmentSerialized = null)
    {
        if (!string.IsNullOrWhiteSpace(departmentSerialized))
        {
            try
            {
                // No await happens before this branch returns, so the response path can call it
                // without awaiting and DefaultDepartment is already updated when the call comes
                // back.
                var payloadJObject = JObject.Parse(departmentSerialized);
                var department = payloadJObject["payload"]?["department"]?.ToString();
                if (department != null)
                {
                    DefaultDepartment = JsonConvert.DeserializeObject<ValviNex.Models.Queue.DepartmentApiDto>(department);
                }
            }
            catch
            {
            }

            return;
        }
        else
        {
            // Another thread may set DefaultDepartment in the meantime (the proxy response path),
            // which also ends this loop.
            while (DefaultDepartment == null)
            {
                // Reads department_default.json, falling back to the backup or temp copy written
                // by CachingSaveAsync.
                var cachedResult = await CachingGetAsync("department_default");
                if (cachedResult.Item1)
                {
                    try
                    {
                        var payloadJObject = JObject.Parse(cachedResult.Item2);
                        var department = payloadJObject["payload"]?["department"]?.ToString();
                        if (department != null)
                        {
                            DefaultDepartment = JsonConvert.DeserializeObject<ValviNex.Models.Queue.DepartmentApiDto>(department);
                        }
                    }
                    catch
                    {
                    }
                }

                // Also runs after a successful load, so the completion log below comes up to 30
                // seconds late.
                await Task.Delay(30000);
            }
        }


        _logger.LogInformation("queue service default department initialized:" + DefaultDepartment?.Name);
    }

    /// <summary>
    /// Runs only on a non-proxied agent that has a config-dot-matrix-display.json with a Type. It
    /// waits for the default department and then starts both polling timers. Returning early at any
    /// check leaves the pollers stopped, because they are started only here.
    /// </summary>
    private async Task InitializeDotMatrix()
    {
        // read from local settings
        var isProxied = await _appStaticsService.IsBeingProxied();
        // A proxied agent skips the display entirely.
        if (isProxied)
        {
            return;
        }

        // check whether the settings file exists or ignore
        var configFilePath = Path.Combine(Directory.GetCurrentDirectory(), "config-dot-matrix-display.json");
        if (!File.Exists(configFilePath))
        {
            _logger.LogInformation("DotMatrixDisplay config file not found");
            return;
        }

        // should have an ip for the display and a department key
        var fileContent = await File.ReadAllTextAsync(configFilePath);
        // A file holding JSON null gives null here. Invalid JSON throws, and nothing inside this
        // method catches it.
        DotMatrixDisplayConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<DotMatrixDisplayConfig>(fileContent);
        if (DotMatrixDisplayConfig == null)
        {
            _logger.LogInformation("DotMatrixDisplay config file null");
            return;
        }

        // Type picks the protocol branch in DotMatrixDispatcher. An empty Type discards the whole
        // config, so no dispatch or polling follows.
        if (string.IsNullOrWhiteSpace(DotMatrixDisplayConfig.Type))
        {
            _logger.LogInformation("DotMatrixDisplay no type prop");
            DotMatrixDisplayConfig = null;
            return;
        }

        // replace xpart with client ip
        DotMatrixDisplayConfig.Ip = ValviNex.Helpers.Helpers.ReplaceXPartsWithClientIp(DotMatrixDisplayConfig.Ip);
        // Logged after the helper has rewritten the configured address.
        _logger.LogInformation($"DotMatrixDisplay IP: {DotMatrixDisplayConfig.Ip}");


        // wait until the DefaultDepartment is resolved
        while (DefaultDepartment == null)
        {
            // Polls every 10 seconds because the poll URLs need DefaultDepartment.Id.
            await Task.Delay(10000);
        }

        _logger.LogInformation($"DotMatrixDisplay Department: Name:{DefaultDepartment?.Name} Id:{DefaultDepartment?.Id}");



        _logger.LogInformation("DotMatrixDisplay Initialized");

        // start the announce and display timers here
        _announcePollingTimer!.Start();
        // From here on the 2 s and 3 s polling cycles run and restart themselves.
        _displayPollingTimer!.Start();
    }

    #endregion Initialization


    #region Polling

    /// <summary>
    /// async void because it is a timer event. An exception escaping the try block would not return
    /// to the timer, and the timer is restarted only at the early returns and after the try block.
    /// One cycle requests the next announcement after _announcePollingLastId, refreshes
    /// "announce_default", and stores the item under the key of the id it asked with. It then
    /// advances the last id and, when a display is configured, dispatches the item.
    /// </summary>
    private async void AnnouncePollingTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // Stopping first prevents a second elapsed event from running while this one awaits the
        // HTTP call.
        _announcePollingTimer.Stop();
        string? apiKey = null;
        // Each early return below restarts the timer, so missing settings are simply retried in 2
        // seconds.
        if (_appStaticsService.AppStates.TryGetValue("apiKey", out var value))
        {
            apiKey = value;
        }
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            _announcePollingTimer.Start();
            return;
        }

        if (DefaultDepartment == null)
        {
            _announcePollingTimer.Start();
            return;
        }

        // The upstream base address comes from the first CDN service entry of this type. Without
        // one, nothing is polled.
        var cdnService = Cdn.Services.FirstOrDefault(f => f.Type == "torlavan");
        if (cdnService == null)
        {
            _announcePollingTimer.Start();
            return;
        }

        // Once set, ProcessQueueProxyRequestAsync rejects proxied announcement requests with a
        // 400.
        _announceByPollingActive = true;
        // BaseAddress is set on each newly created client, so it follows the current CDN entry on
        // every poll.
        var client = _httpClientFactory.CreateClient("AgentClient");
        client.BaseAddress = new Uri(cdnService.Path);
        try
        {
            // Example: last id "non" requests .../Announce/{apiKey}/{deptId}/non. If the returned
            // item has Id 42, the next poll asks for .../42.
            var response = await client.GetAsync($@"Api/v1/Ticket/Announce/{apiKey}/{DefaultDepartment.Id}/{_announcePollingLastId}");
            if (response.IsSuccessStatusCode)
            {
                // Decompressed and parsed as JSON. A body that is not JSON throws and is logged by
                // the catch below.
                var responseContent = await ProxyMiddleware.GetDecompressedContentAsync(response);
                var payloadJObject = JObject.Parse(responseContent);
                // A response without payload.announceItem leaves all records and the last id
                // unchanged.
                var announceItemSerialized = payloadJObject["payload"]?["announceItem"]?.ToString();
                if (announceItemSerialized == null)
                {
                    _announcePollingTimer.Start();
                    return;
                }

                ValviNex.Models.Queue.AnnouncementItem? announceItem = null;
                // A JSON null item gives null here. The default record then stores null, while the
                // keyed record is only updated if it already exists.
                announceItem = JsonConvert.DeserializeObject<ValviNex.Models.Queue.AnnouncementItem>(announceItemSerialized);

                lock (_announceRecordsLock)
                {
                    // fill obligatory announce_default
                    if (AnnounceRecords.Any(f => f.Key == "announce_default"))
                    {
                        // "announce_default" always holds the latest poll result, even a null
                        // item, with a 3-second expiry.
                        var record = AnnounceRecords.FirstOrDefault(f => f.Key == "announce_default");
                        record.AnnouncementItem = announceItem;
                        record.ResponseContent = responseContent;
                        record.ExpireDate = DateTime.Now.AddSeconds(3);
                    }
                    else
                    {
                        AnnounceRecords.Add(new AnnounceRecord
                        {
                            AnnouncementItem = announceItem,
                            ExpireDate = DateTime.Now.AddSeconds(3),
                            ResponseContent = responseContent,
                            Key = "announce_default",
                        });
                    }

                    // for other actions
                    var key = $@"announce_{DefaultDepartment.Id}_{_announcePollingLastId}";
                    if (announceItem != null)
                    {
                        // Advancing the id only on a non-null item means an empty result repeats
                        // the same request on the next cycle.
                        _announcePollingLastId = announceItem.Id.ToString();
                        // DotMatrixDisplay can be used
                        if (DotMatrixDisplayConfig != null)
                        {
                            // A DotMatrixDisplayConfig is registered with this computer
                            // there is a need to send the data to the target controller as well

                            // use a proper thread-task to not pause the loop
                            Task.Run(() =>
                            {
                                // Dispatch can block on serial or network I/O, so it runs off the
                                // lock and off this handler. It receives the same item object that
                                // is stored in the records.
                                DotMatrixDispatcher(announceItem);
                            });
                        }
                    }



                    // An existing record under this key is overwritten even when the item is null.
                    // A new record is added only for a non-null item.
                    if (AnnounceRecords.Any(f => f.Key == key))
                    {
                        var record = AnnounceRecords.FirstOrDefault(f => f.Key == key);
                        record.AnnouncementItem = announceItem;
                        record.ResponseContent = responseContent;
                        record.ExpireDate = DateTime.Now.AddMinutes(10);
                    }
                    else if (announceItem != null)
                    {
                        var record = new AnnounceRecord
                        {
                            AnnouncementItem = announceItem,
                            ExpireDate = DateTime.Now.AddMinutes(10),
                            ResponseContent = responseContent,
                            Key = key,
                        };
                        AnnounceRecords.Add(record);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Network, parse and deserialization errors all end here, and the timer is restarted
            // below.
            _logger.LogError(ex, "AnnouncePollingTimer_Elapsed");
        }


        // timer should be restarted
        _announcePollingTimer.Start();
    }

    /// <summary>
    /// Same stop-work-restart cycle as the announce poller, every 3 seconds. Only "display_default"
    /// is refreshed, from the default department's ticket list. The proxy then serves that record
    /// for any display id.
    /// </summary>
    private async void DisplayPollingTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        _displayPollingTimer.Stop();
        string? apiKey = null;
        if (_appStaticsService.AppStates.TryGetValue("apiKey", out var value))
        {
            apiKey = value;
        }
        if (string.IsNullOrWhiteSpace(apiKey) || DefaultDepartment == null)
        {
            _displayPollingTimer.Start();
            return;
        }

        var cdnService = Cdn.Services.FirstOrDefault(f => f.Type == "torlavan");
        if (cdnService == null)
        {
            _displayPollingTimer.Start();
            return;
        }

        // Set before the request, so from the first attempt on the proxy serves "display_default"
        // instead of per-id records.
        _displayByPollingActive = true;
        var client = _httpClientFactory.CreateClient("AgentClient");
        client.BaseAddress = new Uri(cdnService.Path);
        try
        {
            // The URL has no last-id part. Each poll returns the current ticket list for the
            // default department.
            var response = await client.GetAsync($@"Api/v1/Display/{apiKey}/{DefaultDepartment.Id}");
            if (response.IsSuccessStatusCode)
            {
                var responseContent = await ProxyMiddleware.GetDecompressedContentAsync(response);
                var payloadJObject = JObject.Parse(responseContent);
                var ticketsSerialized = payloadJObject["payload"]?["tickets"]?.ToString();
                if (ticketsSerialized == null)
                {
                    _displayPollingTimer.Start();
                    return;

                }

                if (ticketsSerialized != null)
                {
                    // A JSON null list leaves the previous default record untouched.
                    var tickets = JsonConvert.DeserializeObject<List<ValviNex.Models.Queue.TicketApiDto>>(ticketsSerialized);

                    if (tickets != null)
                    {
                        lock (_displayRecordsLock)
                        {
                            // The 3-second expiry is not checked on the polling path of the proxy,
                            // so clients get the last successful poll however old it is.
                            if (DisplayRecords.Any(f => f.Key == "display_default"))
                            {
                                var recordDefault = DisplayRecords.FirstOrDefault(f => f.Key == "display_default");
                                recordDefault.Tickets = tickets;
                                recordDefault.ResponseContent = responseContent;
                                recordDefault.ExpireDate = DateTime.Now.AddSeconds(3);
                            }
                            else
                            {
                                DisplayRecords.Add(new DisplayRecord
                                {
                                    Tickets = tickets,
                                    ExpireDate = DateTime.Now.AddSeconds(3),
                                    ResponseContent = responseContent,
                                    Key = "display_default",
                                });
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "DisplayPollingTimer_Elapsed");
        }

        // timer should be restarted
        _displayPollingTimer.Start();
    }

    /// <summary>
    /// Turns one announcement into a device command. Two Type values select serial templates with
    /// counter and ticket placeholders, and any other Type uses the fixed network command over TCP
    /// or UDP. Both serial branches also create the announcement audio for the ticket and counter.
    /// Nothing happens without a config or an item.
    /// </summary>
    public void DotMatrixDispatcher(AnnouncementItem announcementItem)
    {
        if (DotMatrixDisplayConfig == null || announcementItem == null)
        {
            return;
        }

        // Type is trimmed and compared case-insensitively, so " NedaPardaz " selects the first
        // branch.
        var protocol = DotMatrixDisplayConfig.Type ?? string.Empty;

        if (string.Equals(protocol.Trim(), "nedapardaz", StringComparison.OrdinalIgnoreCase))
        {
            // Nedapardaz COM payload: _c@2_ and _t@6_
            var payloadTemplate = string.IsNullOrWhiteSpace(DotMatrixDisplayConfig.Payload)
                ? "B4B4_c@2_B704_t@6_00B5B5"
                : DotMatrixDisplayConfig.Payload;

            // counter: single byte hex (values 00-FF)
            var counterHex = Math.Min(Math.Max(0, announcementItem.CounterNumber), 0xFF).ToString("X2");

            // ticket: encoded from ticket number value
            var ticketHex = DotMatrixProtocolHelper.BuildNedapardazTicketHex(announcementItem.TicketNumber);

            // The counter is clamped to 0..255 and written as two hex digits: counter 12 gives
            // "0C", 300 gives "FF", and -1 gives "00". The ticket text comes from the helper. A
            // configured Payload replaces the built-in template and has to contain the same
            // placeholders.
            var commandPayload = payloadTemplate;
            commandPayload = commandPayload.Replace("_c@2_", counterHex, StringComparison.OrdinalIgnoreCase);
            commandPayload = commandPayload.Replace("_t@6_", ticketHex, StringComparison.OrdinalIgnoreCase);

            // Port and Protocol are passed to the helper exactly as configured. This branch also
            // passes the ticket and counter hex values.
            DotMatrixProtocolHelper.SendViaCom(commandPayload, DotMatrixDisplayConfig.Port, DotMatrixDisplayConfig.Protocol, _logger, ticketHex, counterHex);
            // Both serial branches produce the number and counter audio next to the display
            // command.
            _singleFileAnnouncementService.CreateNumberCounterAudio(announcementItem.TicketNumber, announcementItem.CounterNumber);

            return;
        }

        // This branch clamps the counter to one hex digit: counter 12 gives "C", and any value
        // from 15 up gives "F".
        if (string.Equals(protocol.Trim(), "behsam", StringComparison.OrdinalIgnoreCase))
        {
            // Behsam serial/UDP payload: _c@1_ and _t@3_
            var payloadTemplate = string.IsNullOrWhiteSpace(DotMatrixDisplayConfig.Payload)
                ? "C_c@1_051_t@3_"
                : DotMatrixDisplayConfig.Payload;

            // counter: single hex digit
            var counterHex = Math.Min(Math.Max(0, announcementItem.CounterNumber), 0xF).ToString("X1");

            // ticket: encoded using Behsam method
            var ticketHex = DotMatrixProtocolHelper.BuildBehsamTicketHex(announcementItem.TicketNumber);

            // Placeholders are matched case-insensitively, so "_C@1_" in a custom payload is
            // replaced too.
            var commandPayload = payloadTemplate;
            commandPayload = commandPayload.Replace("_c@1_", counterHex, StringComparison.OrdinalIgnoreCase);
            commandPayload = commandPayload.Replace("_t@3_", ticketHex, StringComparison.OrdinalIgnoreCase);

            DotMatrixProtocolHelper.SendViaCom(commandPayload, DotMatrixDisplayConfig.Port, DotMatrixDisplayConfig.Protocol, _logger);
            _singleFileAnnouncementService.CreateNumberCounterAudio(announcementItem.TicketNumber, announcementItem.CounterNumber);

            return;
        }

        // Default: network protocol (TCP/UDP)
        var command = "02000D09005380C0_c1__c2_618_t3_C_t2__c1__c2_628_t1_C103";

        // compute value
        var c = Math.Min(Math.Max(0, announcementItem.CounterNumber), 255);
        // The counter is limited to two hex digits and the ticket to three (4095 = FFF). Example:
        // counter 12 and ticket 300 give "0C" and "12C", so c1="0", c2="C", t1="1", t2="2" and
        // t3="C" fill the command.
        var t = Math.Min(Math.Max(0, announcementItem.TicketNumber), 4095);
        var ctHex = c.ToString("X2");
        var ttHex = t.ToString("X3");
        var c1 = ctHex[0].ToString();
        var c2 = ctHex[1].ToString();
        var t1 = ttHex[0].ToString();
        var t2 = ttHex[1].ToString();
        var t3 = ttHex[2].ToString();

        // replacement
        command = command.Replace("_c1_", c1);
        // Each placeholder appears twice in the command, and string.Replace fills every
        // occurrence.
        command = command.Replace("_c2_", c2);
        command = command.Replace("_t1_", t1);
        command = command.Replace("_t2_", t2);
        command = command.Replace("_t3_", t3);

        // port
        int.TryParse(DotMatrixDisplayConfig.Port, out int listeningPort);
        // A missing, non-numeric or "0" port becomes 80.
        if (listeningPort == 0)
        {
            listeningPort = 80;
        }

        // ip
        if (string.IsNullOrWhiteSpace(DotMatrixDisplayConfig.Ip))
        {
            // This writes into the shared config, so the loopback fallback also shows up in later
            // dispatches and to other readers of DotMatrixDisplayConfig.
            DotMatrixDisplayConfig.Ip = "127.0.0.1";
        }

        // protocol
        if (string.Equals(DotMatrixDisplayConfig.Protocol, "udp", StringComparison.OrdinalIgnoreCase))
        {
            // Only a Protocol of "udp" (any case) uses UDP. Every other value, empty included,
            // goes over TCP.
            TcpUdpSender<QueueService>.SendUdpData(command, DotMatrixDisplayConfig.Ip, listeningPort, _logger);
        }
        else
        {
            TcpUdpSender<QueueService>.SendTcpData(command, DotMatrixDisplayConfig.Ip, listeningPort, _logger);
        }
    }

    #endregion Polling

    #region Proxy Handling

    /// <summary>
    /// Called before a request goes upstream. It returns true once it has written a full response:
    /// cached JSON, a cached or generated MP3, or a 400 for branch failure or active polling. It
    /// returns false for non-GET requests and when nothing is cached, leaving the response
    /// untouched. The matches are checked in order (department, display, announce JSON, announce
    /// file), and the first successful one decides.
    /// </summary>
    public async Task<bool> ProcessQueueProxyRequestAsync(HttpContext requestContext, Match departmentMatch, Match displayMatch, Match announceMatch, Match announceFileMatch)
    {
        if (!requestContext.Request.Method.Equals("get", StringComparison.InvariantCultureIgnoreCase))
        {
            return false;
        }

        // Captured before any rewrite, so the department id replacement below works on the
        // original path.
        var urlPath = requestContext.Request.Path.ToString();

        QMSRecord? cachedRecord = null;
        // Null matches are allowed here and treated as no match.
        if (departmentMatch != null && departmentMatch.Success)
        {
            var apiKey = departmentMatch.Groups["apiKey"].Value;
            var id = departmentMatch.Groups["id"].Value;

            // BranchDependent
            if (!string.IsNullOrWhiteSpace(BranchId) && string.IsNullOrWhiteSpace(BranchDepartmentId))
            {
                // A branch is configured but has no department yet, so it is resolved upstream
                // using the requested department id before anything is served.
                var branchUpdateResult = await BranchUpdateAsync(id);
                if (!branchUpdateResult || string.IsNullOrWhiteSpace(BranchDepartmentId))
                {
                    // The branch department could not be resolved. The client gets 400
                    // "QueueBranchFailed" and the request is not served from cache.
                    requestContext.Response.StatusCode = 400;
                    await requestContext.Response.WriteAsync("QueueBranchFailed");

                    return true;
                }
            }
            if (!string.IsNullOrWhiteSpace(BranchDepartmentId))
            {
                // Every occurrence of the requested id in the path is replaced, so the forwarded
                // request and the cache lookup both use the branch department.
                requestContext.Request.Path = urlPath.Replace(id, BranchDepartmentId);
                id = BranchDepartmentId;
            }


            lock (_departmentRecordsLock)
            {
                // Only unexpired records match, and department records live for one minute after
                // the last upstream response.
                cachedRecord = DepartmentRecords.FirstOrDefault(f => f.Key == "department_" + id && f.ExpireDate >= DateTime.Now);
            }
        }
        else if (displayMatch != null && displayMatch.Success)
        {
            var apiKey = displayMatch.Groups["apiKey"].Value;
            var id = displayMatch.Groups["id"].Value;

            lock (_displayRecordsLock)
            {
                // Without polling, each display id has its own 3-second cache. With polling, every
                // display id receives the default department's last polled tickets, whatever their
                // age.
                if (!_displayByPollingActive)
                {
                    cachedRecord = DisplayRecords.FirstOrDefault(f => f.Key == "display_" + id && f.ExpireDate >= DateTime.Now);
                }
                else
                {
                    cachedRecord = DisplayRecords.FirstOrDefault(f => f.Key == "display_default");
                }
            }
        }
        else if (announceMatch != null && announceFileMatch != null && announceMatch.Success && !announceFileMatch.Success)
        {
            var apiKey = announceMatch.Groups["apiKey"].Value;
            var id = announceMatch.Groups["id"].Value;
            var lastAnnounceId = announceMatch.Groups["lastAnnounceId"].Value;


            // A missing filterId gives an empty string, which selects the unfiltered lookup below.
            requestContext.Request.Query.TryGetValue("filterId", out var filterIdStr);
            string filterId = filterIdStr.ToString();
            // Example: id "d1" and lastAnnounceId "42" look up "announce_d1_42", the key the
            // poller or the response path stored for that request.
            var key = "announce_" + id + "_" + lastAnnounceId;

            // this can only happen if DotMatrixDisplay is not processing _announcePolling
            if (_announceByPollingActive)
            {
                // Returns true so the caller treats this 400 as a finished response.
                requestContext.Response.StatusCode = 400;
                await requestContext.Response.WriteAsync("DotMatrixAnnounceByPollingActive");

                return true;
            }
            lock (_announceRecordsLock)
            {
                if (string.IsNullOrWhiteSpace(filterId))
                {
                    cachedRecord = AnnounceRecords.FirstOrDefault(f => f.Key == key && f.ExpireDate >= DateTime.Now);
                }
                else
                {
                    // A cached announcement matches only if its counter or queue equals filterId.
                    // A filterId that is not a GUID makes the Guid constructor throw, and the
                    // exception leaves this method.
                    cachedRecord = AnnounceRecords.FirstOrDefault(f => (f.Key == key && (f.AnnouncementItem.CounterId == new Guid(filterId) || f.AnnouncementItem.QueueId == new Guid(filterId))) && f.ExpireDate >= DateTime.Now);
                }
            }
        }
        else if (announceFileMatch != null && announceFileMatch.Success)
        {
            var apiKey = announceFileMatch.Groups["apiKey"].Value;
            var hash = announceFileMatch.Groups["hash"].Value;
            // The hash segment becomes the file name, so the file lives in the Announcements
            // folder under that exact name.
            var filename = hash + ".mp3";
            var cachedFilePath = Path.Combine(_cacheRootPath, "Announcements", filename);

            // Only names starting with "_" are generated locally. Any other missing file falls
            // through, and the method returns false.
            if (!File.Exists(cachedFilePath) && filename.StartsWith("_"))
            {
                if (!Directory.Exists(Path.Combine(_cacheRootPath, "Announcements")))
                {
                    Directory.CreateDirectory(Path.Combine(_cacheRootPath, "Announcements"));
                }


                // Example: hash "_3_125" gives counter 3 and ticket 125. The first number is the
                // counter, and the service call takes the ticket first.
                var matchAudio = Regex.Match(hash, @"_(\d+)_(\d+)");
                if (matchAudio.Success)
                {
                    int counterNumber = int.Parse(matchAudio.Groups[1].Value);
                    int ticketNumber = int.Parse(matchAudio.Groups[2].Value);
                    _singleFileAnnouncementService.CreateNumberCounterAudio(ticketNumber, counterNumber, cachedFilePath);
                }
            }


            // Serves both an earlier cached file and one generated just above, when generation
            // wrote the file.
            if (File.Exists(cachedFilePath))
            {
                // The ".mp3" extension normally maps to an audio content type. Any unmapped name
                // falls back to octet-stream.
                var fileExtensionContentTypeProvider = new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider();
                if (!fileExtensionContentTypeProvider.TryGetContentType(cachedFilePath, out var contentType))
                {
                    contentType = "application/octet-stream";
                }
                requestContext.Response.Clear();
                requestContext.Response.ContentType = contentType;
                requestContext.Response.StatusCode = 200;
                // Marks the response as served from this agent's cache rather than from upstream.
                requestContext.Response.Headers["x-agent-queue-cache"] = "true";

                var fileInfo = new FileInfo(cachedFilePath);
                requestContext.Response.ContentLength = fileInfo.Length;
                // The copy stops if the client aborts the request.
                using (var fileStream = new FileStream(cachedFilePath, FileMode.Open, FileAccess.Read))
                {
                    await fileStream.CopyToAsync(requestContext.Response.Body, requestContext.RequestAborted);
                }

                return true;
            }
        }

        // The shared tail for department, display and announcement hits writes the cached JSON
        // body with a length header and the cache marker.
        if (cachedRecord != null)
        {
            requestContext.Response.StatusCode = 200;
            requestContext.Response.ContentType = "application/json";
            var bytes = System.Text.Encoding.UTF8.GetBytes(cachedRecord.ResponseContent);
            requestContext.Response.Headers["Content-Length"] = bytes.Length.ToString();
            requestContext.Response.Headers["x-agent-queue-cache"] = "true";

            // Apply BranchDepartmentId and BranchId to response headers if set
            if (string.IsNullOrWhiteSpace(BranchId) || string.IsNullOrWhiteSpace(BranchDepartmentId))
            {
                // Either branch value missing makes both headers "na", so the pair is never half
                // filled.
                requestContext.Response.Headers["x-agent-queue-branchdepartmentid"] = "na";
                requestContext.Response.Headers["x-agent-queue-branchid"] = "na";
            }
            else
            {
                requestContext.Response.Headers["x-agent-queue-branchdepartmentid"] = BranchDepartmentId;
                requestContext.Response.Headers["x-agent-queue-branchid"] = BranchId;
            }

            // Written as a string, which uses UTF-8 and so matches the byte count used for
            // Content-Length.
            await requestContext.Response.WriteAsync(cachedRecord.ResponseContent);

            return true;
        }

        // Reached with nothing written, so the request can continue upstream.
        return false;  // If no cache


    }

    /// <summary>
    /// Runs after the upstream reply. It picks up branch values from headers already on the
    /// response, writes the current branch headers, and then handles 200 and 206 by caching and
    /// rewriting the body. It returns false for other 2xx and 3xx codes and for errors. A true
    /// result means the body has already been written here.
    /// </summary>
    public async Task<bool> ProcessQueueProxyResponseAsync(HttpContext requestContext, string targetUrl, HttpResponseMessage response, Match departmentMatch, Match displayMatch, Match announceMatch, Match announceFileMatch)
    {
        if (!requestContext.Request.Method.Equals("get", StringComparison.InvariantCultureIgnoreCase))
        {
            return false;
        }

        // Both headers must be present and neither may be "na". Only then does the response
        // overwrite the service's branch state.
        if (requestContext.Response.Headers.ContainsKey("x-agent-queue-branchdepartmentid") && requestContext.Response.Headers.ContainsKey("x-agent-queue-branchid"))
        {
            var branchDepartmentId = requestContext.Response.Headers["x-agent-queue-branchdepartmentid"].ToString();
            var branchId = requestContext.Response.Headers["x-agent-queue-branchid"].ToString();
            if (!string.IsNullOrWhiteSpace(branchDepartmentId) && !branchDepartmentId.Equals("na", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(branchId) && !branchId.Equals("na", StringComparison.OrdinalIgnoreCase))
            {
                BranchDepartmentId = branchDepartmentId;
                BranchId = branchId;
            }
        }

        // Add BranchDepartmentId and BranchId to response headers if set
        if (string.IsNullOrWhiteSpace(BranchId) || string.IsNullOrWhiteSpace(BranchDepartmentId))
        {
            requestContext.Response.Headers["x-agent-queue-branchdepartmentid"] = "na";
            requestContext.Response.Headers["x-agent-queue-branchid"] = "na";
        }
        else
        {
            requestContext.Response.Headers["x-agent-queue-branchdepartmentid"] = BranchDepartmentId;
            requestContext.Response.Headers["x-agent-queue-branchid"] = BranchId;
        }


        // 206 is treated like 200, so a partial audio response is also written to the cache file.
        if (response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.PartialContent)
        {
            return await ProcessSuccessGetResponseAsync(requestContext, targetUrl, response, departmentMatch, displayMatch, announceMatch, announceFileMatch);
        }
        else if ((int)response.StatusCode > 200 && (int)response.StatusCode < 400)
        {
            // 201 through 399, apart from 206, are left to the caller unchanged.
            return false;
        }
        else
        {
            // All 4xx and 5xx replies go through the failure handler, which currently returns
            // false.
            return await ProcessFailedGetResponseAsync(requestContext, targetUrl, response);
        }
    }

    #region ProcessResponses
    /// <summary>
    /// Expects all four matches to be non-null, since Success is read on each without a null check.
    /// For JSON routes, it parses the upstream body, updates or adds the keyed record and rewrites
    /// the body from that record. For audio, it streams the body to both the client and a cache
    /// file.
    /// </summary>
    private async Task<bool> ProcessSuccessGetResponseAsync(HttpContext requestContext, string targetUrl, HttpResponseMessage response, Match departmentMatch, Match displayMatch, Match announceMatch, Match announceFileMatch)
    {
        var cacheKey = requestContext.Request.Path.ToString();

        QMSRecord? cachedRecord = null;
        // Each JSON branch decompresses the body once. The stored string is later re-sent
        // uncompressed.
        if (departmentMatch.Success)
        {
            var responseContent = await ProxyMiddleware.GetDecompressedContentAsync(response);
            var payloadJObject = JObject.Parse(responseContent);
            var apiKey = departmentMatch.Groups["apiKey"].Value;
            var id = departmentMatch.Groups["id"].Value;

            // Every department response, for any id, becomes the on-disk default department read
            // at the next startup.
            await CachingSaveAsync("department_default", responseContent);
            if (!string.IsNullOrWhiteSpace(BranchDepartmentId))
            {
                // With a branch department, the record is stored under the branch id, matching the
                // path rewrite done on the request side.
                id = BranchDepartmentId;
                if (DefaultDepartment != null)
                {
                    _ = DefaultDepartment.Id != new Guid(BranchDepartmentId);
                }
            }
            // Not awaited. Given a string, this call finishes synchronously, updating
            // DefaultDepartment from the response that was just received.
            InitializeDefaultDepartment(responseContent);



            // A body without payload.department is neither cached in memory nor rewritten, and
            // false lets the caller handle it.
            var department = payloadJObject["payload"]?["department"]?.ToString();
            if (department == null)
            {
                return false;
            }

            lock (_departmentRecordsLock)
            {
                // An existing record is refreshed in place, so earlier references to it see the
                // new content too.
                if (DepartmentRecords.Any(f => f.Key == "department_" + id))
                {
                    var record = DepartmentRecords.FirstOrDefault(f => f.Key == "department_" + id);
                    record.Department = JsonConvert.DeserializeObject<ValviNex.Models.Queue.DepartmentApiDto>(department);
                    record.ResponseContent = responseContent;
                    // One minute here, compared with 3 seconds for displays and 10 minutes for
                    // announcements.
                    record.ExpireDate = DateTime.Now.AddMinutes(1);


                    if (!string.IsNullOrWhiteSpace(BranchDepartmentId))
                    {
                        // The deserialized department's Id is overwritten with the branch
                        // department. The cached ResponseContent keeps the upstream JSON
                        // unchanged.
                        record.Department.Id = new Guid(BranchDepartmentId);
                    }

                    cachedRecord = record;
                }
                else
                {
                    var record = new DepartmentRecord
                    {
                        Department = JsonConvert.DeserializeObject<ValviNex.Models.Queue.DepartmentApiDto>(department),
                        ExpireDate = DateTime.Now.AddMinutes(1),
                        ResponseContent = responseContent,
                        Key = "department_" + id,
                    };
                    if (!string.IsNullOrWhiteSpace(BranchDepartmentId))
                    {
                        record.Department.Id = new Guid(BranchDepartmentId);
                    }

                    // The new record is added under the lock, so a parallel response for the same
                    // id cannot add a duplicate.
                    DepartmentRecords.Add(record);
                    cachedRecord = record;
                }
            }
        }
        else if (displayMatch.Success)
        {
            var responseContent = await ProxyMiddleware.GetDecompressedContentAsync(response);
            var payloadJObject = JObject.Parse(responseContent);
            var apiKey = displayMatch.Groups["apiKey"].Value;
            var id = displayMatch.Groups["id"].Value;



            // A body without payload.tickets is not cached, and false leaves it to the caller.
            var ticketsSerialized = payloadJObject["payload"]?["tickets"]?.ToString();
            if (ticketsSerialized == null)
            {
                return false;
            }

            lock (_displayRecordsLock)
            {
                if (DisplayRecords.Any(f => f.Key == "display_" + id))
                {
                    var record = DisplayRecords.FirstOrDefault(f => f.Key == "display_" + id);
                    record.Tickets = JsonConvert.DeserializeObject<List<ValviNex.Models.Queue.TicketApiDto>>(ticketsSerialized);
                    record.ResponseContent = responseContent;
                    // The 3-second lifetime means at most one upstream call per display id every 3
                    // seconds while clients keep asking.
                    record.ExpireDate = DateTime.Now.AddSeconds(3);

                    cachedRecord = record;
                }
                else
                {
                    var record = new DisplayRecord
                    {
                        Tickets = JsonConvert.DeserializeObject<List<ValviNex.Models.Queue.TicketApiDto>>(ticketsSerialized),
                        ExpireDate = DateTime.Now.AddSeconds(3),
                        ResponseContent = responseContent,
                        Key = "display_" + id,
                    };

                    DisplayRecords.Add(record);
                    cachedRecord = record;
                }
            }
        }
        else if (announceMatch.Success && !announceFileMatch.Success)
        {
            var responseContent = await ProxyMiddleware.GetDecompressedContentAsync(response);
            var payloadJObject = JObject.Parse(responseContent);
            var apiKey = announceMatch.Groups["apiKey"].Value;
            var id = announceMatch.Groups["id"].Value;
            var lastAnounceid = announceMatch.Groups["lastAnnounceId"].Value;


            // The filterId is read but not part of the key. Filtering happens only when cached
            // records are served.
            var announceItemSerialized = payloadJObject["payload"]?["announceItem"]?.ToString();
            requestContext.Request.Query.TryGetValue("filterId", out var filterIdStr);
            string filterId = filterIdStr.ToString();
            // Same key format as the poller and the request path: "announce_" plus department id
            // plus the requested last id.
            var key = "announce_" + id + "_" + lastAnounceid;

            // An empty or missing announceItem leaves the cache alone and returns false.
            if (string.IsNullOrWhiteSpace(announceItemSerialized))
            {
                return false;
            }

            // Deserialize
            ValviNex.Models.Queue.AnnouncementItem? announceItem = null;
            // A JSON null item refreshes an existing record but never creates a new one.
            announceItem = JsonConvert.DeserializeObject<ValviNex.Models.Queue.AnnouncementItem>(announceItemSerialized);

            lock (_announceRecordsLock)
            {
                if (AnnounceRecords.Any(f => f.Key == key))
                {
                    var record = AnnounceRecords.FirstOrDefault(f => f.Key == key);
                    record.AnnouncementItem = announceItem;
                    record.ResponseContent = responseContent;
                    // Kept 10 minutes. When the cleanup timer removes the record, the MP3 named by
                    // its item's Hash is deleted too.
                    record.ExpireDate = DateTime.Now.AddMinutes(10);
                    cachedRecord = record;
                }
                else
                {
                    if (announceItem != null)
                    {
                        var record = new AnnounceRecord
                        {
                            AnnouncementItem = announceItem,
                            ExpireDate = DateTime.Now.AddMinutes(10),
                            ResponseContent = responseContent,
                            Key = key,
                        };
                        AnnounceRecords.Add(record);
                        cachedRecord = record;
                    }
                }
            }
        }
        else if (announceFileMatch.Success)
        {
            // Cached audio lands under Announcements/{hash}.mp3, the same path the request side
            // checks first.
            var apiKey = announceFileMatch.Groups["apiKey"].Value;
            var hash = announceFileMatch.Groups["hash"].Value;
            var filename = hash + ".mp3";
            if (!Directory.Exists(Path.Combine(_cacheRootPath, "Announcements")))
            {
                Directory.CreateDirectory(Path.Combine(_cacheRootPath, "Announcements"));
            }
            var cachedFilePath = Path.Combine(_cacheRootPath, "Announcements", filename);
            using (var responseStream = await response.Content.ReadAsStreamAsync())
            {
                Stream actualStream = responseStream;
                // The stream is decompressed according to the first listed encoding it finds in
                // this order: gzip, deflate, br. The header is then removed so later code does not
                // treat the content as encoded.
                if (response.Content.Headers.ContentEncoding.Contains("gzip"))
                {
                    actualStream = new System.IO.Compression.GZipStream(responseStream, System.IO.Compression.CompressionMode.Decompress);
                    response.Content.Headers.Remove("Content-Encoding");
                }
                else if (response.Content.Headers.ContentEncoding.Contains("deflate"))
                {
                    actualStream = new System.IO.Compression.DeflateStream(responseStream, System.IO.Compression.CompressionMode.Decompress);
                    response.Content.Headers.Remove("Content-Encoding");
                }
                else if (response.Content.Headers.ContentEncoding.Contains("br"))
                {
                    actualStream = new System.IO.Compression.BrotliStream(responseStream, System.IO.Compression.CompressionMode.Decompress);
                    response.Content.Headers.Remove("Content-Encoding");
                }

                // ذخیره فایل و ارسال همزمان
                var cacheWriteFailed = false;
                try
                {
                    // Each chunk goes to the client first and the cache file second. A failed file
                    // write is only logged, so the client still receives the whole file; the
                    // incomplete cache file is then removed, as it is when the transfer fails.
                    using (var fileStream = new FileStream(cachedFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // 81920-byte chunks. Each chunk is written to the client before it goes to
                        // the file.
                        byte[] buffer = new byte[81920];
                        long totalBytesRead = 0;
                        int bytesRead;

                        // Honors RequestAborted. A client disconnect throws out of this loop into
                        // the outer catch, and the partial file is deleted below.
                        while ((bytesRead = await actualStream.ReadAsync(buffer, 0, buffer.Length, requestContext.RequestAborted)) > 0)
                        {
                            // ارسال به کلاینت
                            await requestContext.Response.Body.WriteAsync(buffer, 0, bytesRead, requestContext.RequestAborted);

                            // ذخیره در فایل
                            try
                            {
                                // A failed file write sets the flag but keeps the loop going, so
                                // the client still gets all its bytes.
                                await fileStream.WriteAsync(buffer, 0, bytesRead, requestContext.RequestAborted);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "writing announcement file");
                                cacheWriteFailed = true;
                            }

                            // Counts the bytes passed through the loop.
                            totalBytesRead += bytesRead;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "write stream announcement file");
                    cacheWriteFailed = true;
                }
                if (cacheWriteFailed)
                {
                    // Any failure removes the cache file, so a later request cannot serve a
                    // truncated MP3. A failed delete is ignored.
                    try { File.Delete(cachedFilePath); } catch { }
                }

                // Returns true even after cache failures, because the body has already been
                // written to the client.
                return true;
            }
        }

        // The cached JSON is written from the decompressed string, so a length header is set and
        // any Content-Encoding header is removed to match the plain bytes.
        if (cachedRecord != null)
        {
            requestContext.Response.StatusCode = 200;
            requestContext.Response.ContentType = "application/json";
            var bytes = System.Text.Encoding.UTF8.GetBytes(cachedRecord.ResponseContent);
            requestContext.Response.Headers["Content-Length"] = bytes.Length.ToString();
            if (requestContext.Response.Headers.ContainsKey("Content-Encoding"))
            {
                requestContext.Response.Headers.Remove("Content-Encoding");
            }
            // Replace the response body stream with our modified stream
            var originalBodyStream = requestContext.Response.Body;
            // The bytes go through a MemoryStream and are then copied to the original response
            // body, which is restored first so the copy reaches the client.
            using (var newBodyStream = new MemoryStream())
            {
                requestContext.Response.Body = newBodyStream;
                await newBodyStream.WriteAsync(bytes);
                newBodyStream.Position = 0;

                // Restore original stream to send
                requestContext.Response.Body = originalBodyStream;
                // Position was reset to 0 above, so the whole buffer is copied.
                await newBodyStream.CopyToAsync(originalBodyStream);
            }

            // Tells the caller the body is already written.
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Takes the failed upstream response and returns false without touching the client response.
    /// </summary>
    private async Task<bool> ProcessFailedGetResponseAsync(HttpContext requestContext, string targetUrl, HttpResponseMessage response)
    {
        return false;
    }
    #endregion ProcessResponses

    #endregion Proxy Handling



    #region Periodic Cleaning

    /// <summary>
    /// Runs every two minutes on a timer thread. It purges expired records while always keeping
    /// each list's default key. It then deletes the MP3 of each expired announcement with an item,
    /// outside the lock so file I/O does not block the request path.
    /// </summary>
    private void CleanUpCheckupTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        lock (_displayRecordsLock)
        {
            // "display_default" and "display_matrix" are kept even when expired.
            DisplayRecords.RemoveAll(f => f.ExpireDate < DateTime.Now && f.Key != "display_default" && f.Key != "display_matrix");
        }

        lock (_departmentRecordsLock)
        {
            DepartmentRecords.RemoveAll(f => f.ExpireDate < DateTime.Now && f.Key != "department_default");
        }
        List<AnnounceRecord> expiredAnnounceRecords;

        lock (_announceRecordsLock)
        {
            // The snapshot is taken before removal and can include an expired "announce_default".
            // Its item's audio file is deleted too, although the record itself stays.
            expiredAnnounceRecords = AnnounceRecords.Where(f => f.ExpireDate < DateTime.Now).ToList();
            AnnounceRecords.RemoveAll(f => f.ExpireDate < DateTime.Now && f.Key != "announce_default");
        }

        // Several records can share one Hash. The first deletion removes the file, and the rest
        // find nothing to delete.
        foreach (var record in expiredAnnounceRecords)
        {
            if (record.AnnouncementItem == null)
                continue;

            // Errors while deleting are ignored, so a file in use is tried again in a later cycle
            // only if another expired record points at it.
            var filePath = Path.Combine(_cacheRootPath, "Announcements", record.AnnouncementItem.Hash + ".mp3");
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
            }
        }
    }

    #endregion Periodic Cleaning

    /// <summary>
    /// Writes content to a temp file and reads it back. Only content starting with "{" replaces the
    /// cache file, with the previous version kept as the backup. The static semaphore serializes
    /// every save and read across all instances.
    /// </summary>
    private async Task<bool> CachingSaveAsync(string key, string content)
    {
        // Taken before the key check. Each return path inside the try releases it explicitly.
        await CacheSaveLock.WaitAsync();
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }
        if (!Directory.Exists(_cacheRootPath))
        {
            Directory.CreateDirectory(_cacheRootPath);
        }
        // Keys are stored trimmed and lowercase, so "Department_Default" and "department_default"
        // share the same files.
        key = key.Trim().ToLower();
        var backupFilePath = Path.Combine(_cacheRootPath, $"{key}_bck.json");
        var temFilePath = Path.Combine(_cacheRootPath, $"{key}_tmp.json");
        var cacheFilePath = Path.Combine(_cacheRootPath, $"{key}.json");

        try
        {
            if (content == null)
            {
                CacheSaveLock.Release();
                return false;
            }
            // Any leftover temp file from an interrupted save is removed first.
            if (File.Exists(temFilePath))
            {
                File.Delete(temFilePath);
            }


            // FileShare.None keeps other handles out while the temp file is written. Disposing the
            // writer flushes it before the read-back.
            using (var serializedFile = File.Open(temFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            {
                using (var serializeStreamWriter = new StreamWriter(serializedFile))
                {
                    // SetLength(0) truncates the file before writing, in case it existed.
                    serializedFile.SetLength(0); // Clear the file content          
                    serializeStreamWriter.Write(content);
                }
            }
            if (File.Exists(temFilePath))
            {
                var tempContent = await File.ReadAllTextAsync(temFilePath);
                // The read-back check only tests that the text starts with "{". An empty or
                // non-object payload leaves the existing cache file untouched.
                if (!string.IsNullOrWhiteSpace(tempContent) && tempContent.StartsWith("{"))
                {
                    // File.Replace creates the backup itself, so an older backup is removed first.
                    if (File.Exists(backupFilePath))
                    {
                        File.Delete(backupFilePath);
                    }
                    if (File.Exists(cacheFilePath))
                    {
                        // Moves the temp file over the cache file and keeps the replaced file as
                        // the backup.
                        File.Replace(temFilePath, cacheFilePath, backupFilePath);
                    }
                    else
                    {
                        // First save for this key. There is no file to replace, so the temp file
                        // is copied and stays on disk.
                        File.Copy(temFilePath, cacheFilePath, true);
                    }

                    CacheSaveLock.Release();
                    return true;
                }
                else
                {
                    CacheSaveLock.Release();
                    return false;
                }
            }
            CacheSaveLock.Release();
            return false;
        }
        catch (Exception ex)
        {
            // Any I/O error releases the semaphore and reports false, so the caller keeps its
            // current data.
            _logger.LogError(ex, "CachingSave");
            CacheSaveLock.Release();
            return false;
        }
    }

    /// <summary>
    /// Returns (true, content) only when the cache file, or a restored backup or temp copy, holds
    /// text starting with "{". The key is used as given, so callers pass it in the lowercase form
    /// used when saving.
    /// </summary>
    private async Task<(bool, string)> CachingGetAsync(string key)
    {
        await CacheSaveLock.WaitAsync();
        var backupFilePath = Path.Combine(_cacheRootPath, $"{key}_bck.json");
        var temFilePath = Path.Combine(_cacheRootPath, $"{key}_tmp.json");
        var cacheFilePath = Path.Combine(_cacheRootPath, $"{key}.json");
        // A missing cache file is restored from the backup first and from the temp file second.
        // With neither, the lookup fails.
        if (!File.Exists(cacheFilePath))
        {
            if (File.Exists(backupFilePath))
            {
                File.Copy(backupFilePath, cacheFilePath, true);
            }
            else if (File.Exists(temFilePath))
            {
                File.Copy(temFilePath, cacheFilePath, true);
            }
            else
            {
                CacheSaveLock.Release();
                return (false, string.Empty);
            }
        }

        var content = await File.ReadAllTextAsync(cacheFilePath, System.Text.Encoding.UTF8);
        // Unusable content is replaced from the backup or temp file. That replacement is returned
        // without checking it again.
        if (string.IsNullOrWhiteSpace(content) || !content.StartsWith("{"))
        {
            if (File.Exists(backupFilePath))
            {
                File.Copy(backupFilePath, cacheFilePath, true);
                content = await File.ReadAllTextAsync(cacheFilePath, System.Text.Encoding.UTF8);
            }
            else if (File.Exists(temFilePath))
            {
                File.Copy(temFilePath, cacheFilePath, true);
                content = await File.ReadAllTextAsync(cacheFilePath, System.Text.Encoding.UTF8);
            }
            else
            {
                CacheSaveLock.Release();
                return (false, string.Empty);
            }
        }

        CacheSaveLock.Release();
        return (true, content);
    }

    /// <summary>
    /// Both semaphores are static, so they are shared by every QueueService instance in the process
    /// and admit one caller at a time.
    /// </summary>
    private static readonly SemaphoreSlim _branchUpdateLock = new SemaphoreSlim(1, 1);
    private static readonly SemaphoreSlim CacheSaveLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Under a process-wide semaphore, re-reads branch settings from app states. A non-queue layout
    /// or missing branchId clears the branch state and returns true. Otherwise it asks upstream for
    /// the branch department of the given department, stores it in app states and saves them. It
    /// returns false when the lookup cannot run or fails, and true otherwise, even after a
    /// non-success HTTP status.
    /// </summary>
    public async Task<bool> BranchUpdateAsync(string defaultDepartmentId)
    {
        string? defaultLayout = null;

        await _branchUpdateLock.WaitAsync();
        if (_appStaticsService.AppStates.TryGetValue("defaultLayout", out var _defaultLayout))
        {
            defaultLayout = _defaultLayout;
        }

        string? branchId = null;
        if (_appStaticsService.AppStates.TryGetValue("branchId", out var _branchId))
        {
            branchId = _branchId;
        }
        string? branchDepartmentId = null;
        if (_appStaticsService.AppStates.TryGetValue("branchDepartmentId", out var _branchDepartmentId))
        {
            branchDepartmentId = _branchDepartmentId;
        }

        string? apiKey = null;
        if (_appStaticsService.AppStates.TryGetValue("apiKey", out var value))
        {
            apiKey = value;
        }

        // Example: defaultLayout "queue-main" with branchId "b1" continues, while "kiosk" or a
        // missing branchId turns branch handling off.
        if (string.IsNullOrWhiteSpace(defaultLayout) || string.IsNullOrWhiteSpace(branchId) || !defaultLayout.StartsWith("queue"))
        {
            // Clearing all three makes the proxy skip branch logic and send "na" headers.
            BranchId = null;
            BranchDefaultLayout = null;
            BranchDepartmentId = null;


            _branchUpdateLock.Release();
            return true;
        }

        BranchId = branchId;
        BranchDefaultLayout = defaultLayout;
        // A department id already stored in app states is used as the starting value and can be
        // replaced by the upstream answer.
        if (!string.IsNullOrWhiteSpace(branchDepartmentId))
        {
            BranchDepartmentId = branchDepartmentId;
        }
        else
        {
            BranchDepartmentId = null;
        }
        // Fetch ApiBaseUrl from Cdn.Services where Type == "torlavan"
        var cdnService = Cdn.Services.FirstOrDefault(f => f.Type == "torlavan");
        // Without a CDN entry or API key, the branch id is set but no branch department is
        // fetched, so the department request gets its 400.
        if (cdnService == null || string.IsNullOrWhiteSpace(apiKey))
        {
            _branchUpdateLock.Release();
            return false;
        }


        // Send GET request
        var client = _httpClientFactory.CreateClient("AgentClient");
        // This client's timeout is capped at 10 seconds, because a department request waits on
        // this call.
        client.BaseAddress = new Uri(cdnService.Path);
        client.Timeout = TimeSpan.FromSeconds(10);

        // Use id for the new department creation
        try
        {
            // The requested department id and the branch id form the lookup path.
            var response = await client.GetAsync($@"Api/v1/Department/{apiKey}/{defaultDepartmentId}/Branch/{branchId}");
            if (response.IsSuccessStatusCode)
            {
                var responseContent = await ProxyMiddleware.GetDecompressedContentAsync(response);
                var payloadJObject = JObject.Parse(responseContent);

                // A response without payload.departmentId fails the update and leaves
                // BranchDepartmentId as set above.
                if (payloadJObject["payload"]?["departmentId"]?.ToString() is not string departmentId)
                {
                    _branchUpdateLock.Release();
                    return false;
                }
                else
                {
                    _logger.LogInformation($"branch created id:{branchId}");

                    // This value replaces the department id in paths and cache keys for later
                    // department requests.
                    BranchDepartmentId = departmentId;
                }
            }
            else
            {
                // do nothing and don't change the current status
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "branch creation failed");

            // A network or parse error clears the branch department, so the next department
            // request tries the lookup again.
            BranchDepartmentId = null;

            _branchUpdateLock.Release();
            return false;
        }

        // save to agent state
        if (_appStaticsService.AppStates.ContainsKey("branchDepartmentId"))
        {
            // Persisted to app states even when null or unchanged after a non-success status.
            _appStaticsService.AppStates["branchDepartmentId"] = BranchDepartmentId;
        }
        else
        {
            _appStaticsService.AppStates.Add("branchDepartmentId", BranchDepartmentId);
        }

        // run instantly
        var instantResult = await _appStaticsService.SaveAppStates();
        // One retry after a 1-second blocking wait. A second failure goes unreported, and the
        // method still returns true.
        if (!instantResult)
        {
            Task.Delay(1000).Wait();
            // run again with delay of 1.0 sec
            var result = await _appStaticsService.SaveAppStates();
        }


        // Released on every path that returns a value.
        _branchUpdateLock.Release();
        return true;
    }

    /// <summary>
    /// Reads branchId and defaultLayout synchronously and keeps them only for a layout starting
    /// with "queue". It always clears BranchDepartmentId, so when a branch is active the next
    /// department request goes through BranchUpdateAsync.
    /// </summary>
    public void BranchConfigsUpdate()
    {

        string? branchId = null;
        if (_appStaticsService.AppStates.TryGetValue("branchId", out var _branchId))
        {
            branchId = _branchId;
        }
        string? defaultLayout = null;
        if (_appStaticsService.AppStates.TryGetValue("defaultLayout", out var _defaultLayout))
        {
            defaultLayout = _defaultLayout;
        }

        // Same eligibility rule as BranchUpdateAsync, so both methods agree on when branch
        // handling is on.
        if (string.IsNullOrWhiteSpace(defaultLayout) || string.IsNullOrWhiteSpace(branchId) || !defaultLayout.StartsWith("queue"))
        {
            branchId = null;
            defaultLayout = null;
        }

        BranchId = branchId;
        BranchDefaultLayout = defaultLayout;
        BranchDepartmentId = null;
    }
}

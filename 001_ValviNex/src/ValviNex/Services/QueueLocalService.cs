/*
 * Runs a standalone queue on local data while the service is not being proxied, saves that setup
 * as JSON in the working directory, and queues spoken-ticket announcements for displays to poll.
 * The constructor writes a default config file when none exists, loads it, starts a ten-minute
 * housekeeping timer and, when the stored config is active, waits for the default department
 * before activating. Activation copies that department with local overrides and rebuilds the
 * ticket counters. Config changes are written back through UpdateLocalQmsConfigFileAsync, which
 * shares one static semaphore with the create and load steps. Announce adds items to a locked
 * list, NewAnnouncementAdded builds their audio files, and GetNextAnnouncement hands them out in
 * submit order until the timer drops them after five minutes.
 */
using ValviNex.Helpers;
using ValviNex.Models.Queue;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace ValviNex.Services
{
    public class QueueLocalService
    {
        #region Properties

        /// <summary>
        /// The whole object is replaced when a config file is loaded, and it is serialized as it
        /// stands on every save.
        /// </summary>
        public QmsConfig QmsConfig { get; set; } = new QmsConfig();


        /// <summary>
        /// Set only at the end of a successful ActivateAsync and cleared by DeactivateAsync. It is
        /// not persisted, so after a restart it stays false until activation runs again.
        /// </summary>
        public bool IsReadyAndActive { get; private set; }

        #endregion


        #region Fileds

        /// <summary>
        /// Shared by Announce, the file creation callbacks, the polling readers and the timer.
        /// Every read or change of the list's membership happens under _announceListLock.
        /// </summary>
        private readonly List<AnnouncementItem> _announcementList = new();
        private readonly object _announceListLock = new();
        /// <summary>
        /// Static, so all instances in the process take turns on the three config file names. It
        /// guards the files, not the in-memory QmsConfig object.
        /// </summary>
        private static readonly SemaphoreSlim ConfigSaveLock = new(1, 1);


        private readonly ILogger<QueueService> _logger;
        private readonly AppStaticsService _appStaticsService;
        private readonly QueueService _queueService;
        private readonly System.Timers.Timer _checkupTimer;
        private readonly SingleFileAnnouncementService _singleFileAnnouncementService;
        /// <summary>
        /// Root of the audio cache. Announcement files go under its Announcements subfolder and are
        /// named by item hash.
        /// </summary>
        private readonly string _cacheRootPath;

        #endregion


        #region  Initializers

        public QueueLocalService(ILogger<QueueService> logger, AppStaticsService appStaticsService, QueueService queueService, SingleFileAnnouncementService singleFileAnnouncementService)
        {
            _logger = logger;
            _appStaticsService = appStaticsService;
            _queueService = queueService;
            _singleFileAnnouncementService = singleFileAnnouncementService;
            // Create runs before load, so a first start writes the default config and then reads
            // it back. Both calls are waited on synchronously because the lines below read
            // QmsConfig.IsActive.
            CreateLocalQmsConfigFileAsync().Wait();
            LoadLocalQmsConfigFileAsync().Wait();


            _cacheRootPath = Path.Combine(Directory.GetCurrentDirectory(), "ProxyCache", "Queue");

            // 600,000 ms, so cleanup and auto-deactivation checks run every ten minutes.
            _checkupTimer = new System.Timers.Timer(600_000);
            _checkupTimer.Elapsed += _checkupTimer_Elapsed;
            _checkupTimer.Start();

            if (QmsConfig.IsActive)
            {
                // Not awaited: the constructor returns while activation waits in the background.
                ActivateAsapAsync();
            }
        }

        async Task ActivateAsapAsync()
        {
            _logger.LogInformation("QMS Local Activate Asap Requested");
            // When the service is behind a proxy, the local queue stays off even though the stored
            // config says it is active.
            if (await _appStaticsService.IsBeingProxied())
            {
                return;
            }
            //to wait over startup operation to complete
            while (_queueService.DefaultDepartment == null)
            {
                // Polls every three seconds until the queue service has its default department,
                // since InitializeLocalDepartment copies that department and returns null without
                // it.
                await Task.Delay(3000);
            }
            _ = ActivateAsync();
        }

        /// <summary>
        /// Returns false when the service is proxied or no department can be built; otherwise it
        /// saves the config and marks the service ready. With reset, the ticket history is
        /// discarded and a new department copy is taken. Without it, the stored department and
        /// tickets are reused and only the queue counters are rebuilt.
        /// </summary>
        public async Task<bool> ActivateAsync(bool reset = false)
        {

            _logger.LogInformation("QMS Local Activate Requested, Reset: " + reset);

            if (await _appStaticsService.IsBeingProxied())
            {
                return false;
            }

            // A stored department survives restarts, so a fresh copy is taken only on reset or
            // when none is stored.
            if (reset || QmsConfig.Department == null)
            {
                QmsConfig.Department = this.InitializeLocalDepartment();
            }
            // InitializeLocalDepartment returns null until the default department is loaded, so a
            // direct call made before startup finishes ends here with false.
            if (QmsConfig.Department == null)
            {
                return false;
            }
            QmsConfig.IsActive = true;
            if (reset)
            {
                // Today plus one day is the coming midnight, which the timer then treats as the
                // deactivation moment.
                QmsConfig.AutoDeactivationDate = DateTime.Today.AddDays(1);
                QmsConfig.Tickets = new List<TicketApiDto>();
                foreach (var queue in QmsConfig.Department.Queues)
                {
                    var maxDateTicket = QmsConfig.Tickets.Where(f => f.QueueId == queue.Id).OrderBy(f => f.IssueDate).LastOrDefault();
                    if (maxDateTicket != null)
                    {
                        queue.LastIssuedTicketNumber = 0;
                        queue.LastTicketIssuedDate = null;
                    }
                }
            }
            else
            {
                // An existing deadline is kept, so reactivating after a restart does not push
                // deactivation further out.
                if (!QmsConfig.AutoDeactivationDate.HasValue)
                {
                    QmsConfig.AutoDeactivationDate = DateTime.Today.AddDays(1);
                }


                // Restores each queue's counter from its latest stored ticket, so numbering
                // continues after a restart. Example: tickets 101 issued at 09:00 and 104 at 09:30
                // for one queue give LastIssuedTicketNumber 104 and LastTicketIssuedDate 09:30. A
                // queue with no stored ticket keeps its current values.
                foreach (var queue in QmsConfig.Department.Queues)
                {
                    var maxDateTicket = QmsConfig.Tickets.Where(f => f.QueueId == queue.Id).OrderBy(f => f.IssueDate).LastOrDefault();
                    if (maxDateTicket != null)
                    {
                        queue.LastIssuedTicketNumber = maxDateTicket.Number;
                        queue.LastTicketIssuedDate = maxDateTicket.IssueDate;
                    }
                }
            }
            await UpdateLocalQmsConfigFileAsync();
            // Set after the save has been attempted. UpdateLocalQmsConfigFileAsync logs I/O errors
            // rather than throwing them, so this flag does not show that the file was written.
            IsReadyAndActive = true;
            _logger.LogInformation("QMS Local Activate IsReadyAndActive");
            return true;
        }

        /// <summary>
        /// Clears the department, tickets and deadline, so the next activation starts from a fresh
        /// department copy. It returns true on every path that completes.
        /// </summary>
        public async Task<bool> DeactivateAsync()
        {
            _logger.LogInformation("QMS Local Deactivate Requested");
            QmsConfig.Department = null;
            QmsConfig.Tickets = new List<TicketApiDto>();
            QmsConfig.IsActive = false;
            QmsConfig.AutoDeactivationDate = null;
            IsReadyAndActive = false;
            await UpdateLocalQmsConfigFileAsync();

            return true;
        }

        /// <summary>
        /// Builds the local department by copying the default department through a JSON round trip,
        /// which yields new objects, so changes here do not reach the queue service's own instance.
        /// It then turns off SMS, reservations, logo printing, waiting-time display, customer
        /// prompts and service submission, and turns announcements and printing on.
        /// </summary>
        private DepartmentApiDto? InitializeLocalDepartment()
        {
            if (_queueService.DefaultDepartment == null)
            {
                return null;
            }
            var departmentJson = JsonConvert.SerializeObject(_queueService.DefaultDepartment);
            var department = JsonConvert.DeserializeObject<DepartmentApiDto>(departmentJson);
            department!.LogoFileName = null;
            int i = 0;
            foreach (var queue in department.Queues)
            {
                i++;
                // Gives each queue its own block of 100 numbers in list order: the first queue
                // gets 1 to 100, the third gets 201 to 300.
                queue.MinTicketNumber = 100 * (i - 1) + 1;
                queue.MaxTicketNumber = 100 * i;
                queue.LastIssuedTicketNumber = 0;
                queue.LastTicketIssuedDate = null;
                queue.QueueSmsConfig.IsEnabled = false;
                queue.QueueAnnouncementConfig.IsEnabled = true; // overrided to true
                queue.QueueReservationConfig.IsActive = false;
                queue.QueuePrintConfig.IsEnabled = true; // overridedto true
                queue.QueuePrintConfig.PrintLogo = false;
                queue.QueuePrintConfig.PrintWaitingTime = false;
                queue.QueuePrintConfig.PrintWaitingTime = false;
                queue.QueueIssueConfig.ShowWaitingTime = false;
                queue.QueueIssueConfig.AskCellPhoneNumber = false;
                queue.QueueIssueConfig.AskName = false;
                queue.QueueIssueConfig.AskEmail = false;
                queue.QueueIssueConfig.AskRequest = false;
                queue.QueueIssueConfig.AskNationalId = false;
                queue.IsServiceSubmissionActive = false;
                queue.IsServiceSubmissionMandatory = false;
                queue.ProvidedServices = string.Empty;
            }

            _logger.LogInformation("QMS Local LocalDepartment Initialized:" + department?.Name);

            return department;
        }

        /// <summary>
        /// Writes QmsConfig to a temp file, checks that the temp text starts with an opening brace,
        /// then swaps it in, so an interrupted write leaves an older complete file behind. Each
        /// return path releases the semaphore. Exceptions are logged and not rethrown, so callers
        /// cannot see a failed save.
        /// </summary>
        public async Task UpdateLocalQmsConfigFileAsync()
        {
            await ConfigSaveLock.WaitAsync();
            var backupFilePath = Path.Combine(Directory.GetCurrentDirectory(), "config-qms_bck.json");
            var temFilePath = Path.Combine(Directory.GetCurrentDirectory(), "config-qms_tmp.json");
            var configFilePath = Path.Combine(Directory.GetCurrentDirectory(), "config-qms.json");
            if (this.QmsConfig == null)
            {
                ConfigSaveLock.Release();
                return;
            }
            try
            {
                var json = JsonConvert.SerializeObject(this.QmsConfig);
                if (json == null)
                {
                    ConfigSaveLock.Release();
                    return;
                }

                // Any leftover temp file is removed so that its old content is not read back by
                // the check below.
                if (File.Exists(temFilePath))
                {
                    File.Delete(temFilePath);
                }
                using (FileStream fs = File.Open(temFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                {
                    using (StreamWriter sw = new(fs))
                    {
                        // SetLength(0) truncates the stream before writing. The writer is disposed
                        // before the stream, which flushes the JSON before the read-back.
                        fs.SetLength(0);
                        sw.Write(json);
                    }
                }
                if (File.Exists(temFilePath))
                {
                    var tempContent = await File.ReadAllTextAsync(temFilePath);
                    // Only text that begins with a brace is promoted. A blank temp file stops the
                    // save and leaves the existing config and backup untouched.
                    if (!string.IsNullOrWhiteSpace(tempContent) && tempContent.StartsWith('{'))
                    {
                        // The old backup is removed so the replace step can move the current
                        // config into that name.
                        if (File.Exists(backupFilePath))
                        {
                            File.Delete(backupFilePath);
                        }
                        if (File.Exists(configFilePath))
                        {
                            // File.Replace moves the temp file into the config name and keeps the
                            // previous config under the backup name. After this step the backup
                            // holds the save before this one.
                            File.Replace(temFilePath, configFilePath, backupFilePath);
                        }
                        else
                        {
                            // On the first save there is no config to keep, so the temp file is
                            // copied and stays in place. A later load can fall back to it.
                            File.Copy(temFilePath, configFilePath, true);
                        }
                    }
                    else
                    {
                        ConfigSaveLock.Release();
                        return;
                    }
                }
                else
                {
                    ConfigSaveLock.Release();
                    return;
                }
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "QMS Local updating config");
            }

            ConfigSaveLock.Release();
        }

        /// <summary>
        /// Writes the in-memory defaults only when no config file exists yet, using the same temp,
        /// check and swap steps as UpdateLocalQmsConfigFileAsync. An existing config file is never
        /// overwritten here.
        /// </summary>
        private async Task CreateLocalQmsConfigFileAsync()
        {
            await ConfigSaveLock.WaitAsync();
            var backupFilePath = Path.Combine(Directory.GetCurrentDirectory(), "config-qms_bck.json");
            var temFilePath = Path.Combine(Directory.GetCurrentDirectory(), "config-qms_tmp.json");
            var configFilePath = Path.Combine(Directory.GetCurrentDirectory(), "config-qms.json");

            if (File.Exists(configFilePath) || this.QmsConfig == null)
            {
                ConfigSaveLock.Release();
                return;
            }

            try
            {
                var json = JsonConvert.SerializeObject(this.QmsConfig);
                if (json == null)
                {
                    ConfigSaveLock.Release();
                    return;
                }

                if (File.Exists(temFilePath))
                {
                    File.Delete(temFilePath);
                }
                using (FileStream fs = File.Open(temFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
                {
                    using (StreamWriter sw = new(fs))
                    {
                        fs.SetLength(0);
                        sw.Write(json);
                    }
                }
                if (File.Exists(temFilePath))
                {
                    var tempContent = await File.ReadAllTextAsync(temFilePath);
                    if (!string.IsNullOrWhiteSpace(tempContent) && tempContent.StartsWith('{'))
                    {
                        if (File.Exists(backupFilePath))
                        {
                            File.Delete(backupFilePath);
                        }
                        if (File.Exists(configFilePath))
                        {
                            File.Replace(temFilePath, configFilePath, backupFilePath);
                        }
                        else
                        {
                            File.Copy(temFilePath, configFilePath, true);
                        }
                    }
                    else
                    {
                        ConfigSaveLock.Release();
                        return;
                    }
                }
                else
                {
                    ConfigSaveLock.Release();
                    return;
                }
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "QMS Local creating config");
            }

            ConfigSaveLock.Release();
        }


        /// <summary>
        /// Reads the config in order of preference: the main file, else the backup, else the temp
        /// file. A chosen fallback is first copied over the main name. When none of the three
        /// exists, QmsConfig keeps its current value.
        /// </summary>
        private async Task LoadLocalQmsConfigFileAsync()
        {
            await ConfigSaveLock.WaitAsync();
            var backupFilePath = Path.Combine(Directory.GetCurrentDirectory(), "config-qms_bck.json");
            var temFilePath = Path.Combine(Directory.GetCurrentDirectory(), "config-qms_tmp.json");
            var configFilePath = Path.Combine(Directory.GetCurrentDirectory(), "config-qms.json");

            try
            {
                if (!File.Exists(configFilePath))
                {
                    if (File.Exists(backupFilePath))
                    {
                        File.Copy(backupFilePath, configFilePath, true);
                    }
                    else if (File.Exists(temFilePath))
                    {
                        File.Copy(temFilePath, configFilePath, true);
                    }
                    else
                    {
                        ConfigSaveLock.Release();
                        return;
                    }

                }
                var content = await File.ReadAllTextAsync(configFilePath, Encoding.UTF8);
                // A main file that is blank or does not start with a brace is treated as damaged.
                // It is overwritten from the backup or the temp file and then read again.
                if (string.IsNullOrWhiteSpace(content) || !content.StartsWith('{'))
                {
                    if (File.Exists(backupFilePath))
                    {
                        File.Copy(backupFilePath, configFilePath, true);
                        content = await File.ReadAllTextAsync(configFilePath, Encoding.UTF8);
                    }
                    else if (File.Exists(temFilePath))
                    {
                        File.Copy(temFilePath, configFilePath, true);
                        content = await File.ReadAllTextAsync(configFilePath, Encoding.UTF8);
                    }
                    else
                    {
                        ConfigSaveLock.Release();
                        return;
                    }
                }

                // Reached when the fallback copy was also blank. The config resets to defaults
                // rather than keeping the prior object.
                if (string.IsNullOrWhiteSpace(content))
                {
                    QmsConfig = new QmsConfig();
                    ConfigSaveLock.Release();
                    return;
                }

                // The whole object is replaced, and a null result falls back to defaults so
                // QmsConfig is never left null here.
                QmsConfig = JsonConvert.DeserializeObject<QmsConfig>(content);
                if (QmsConfig == null)
                {
                    QmsConfig = new QmsConfig();
                }
            }
            catch (Exception exp)
            {
                // A file that cannot be read or parsed leaves the config in memory as it was.
                _logger.LogError(exp, "QMS Local loading config");
            }

            ConfigSaveLock.Release();
        }

        #endregion


        #region Announcement

        /// <summary>
        /// Allows at most one pending announcement per ticket. A ticket that is already waiting or
        /// being created is ignored, while one that is created, failed or passed can be announced
        /// again. The text and hash are built before the item is listed, and file creation starts
        /// after the lock is released.
        /// </summary>
        public void Announce(Guid ticketId, Guid counterId, Guid queueId, Guid departmentId, int ticketNumber, string name, string employeeName, string queueName, string counterName, int counterNumber, bool announcePolitely)
        {
            lock (_announceListLock)
            {
                var alreadyQueued = _announcementList.Any(a => a.TicketId == ticketId && (a.Status == "waiting" || a.Status == "creating"));
                if (alreadyQueued)
                {
                    return;
                }
                // Name, employee and queue are empty and a fixed counter label is set. The call
                // below therefore puts only the ticket number, that label and the counter number
                // into the text. Of the parameters, only ticketNumber, counterNumber and the four
                // ids are stored.
                AnnouncementItem item = new()
                {
                    Name = string.Empty,
                    CounterName = "باجه",
                    CounterNumber = counterNumber,
                    EmployeeName = string.Empty,
                    QueueName = string.Empty,
                    AnnouncePolitely = false,
                    TicketNumber = ticketNumber,
                    TicketId = ticketId,
                    CounterId = counterId,
                    DepartmentId = departmentId,
                    QueueId = queueId,
                };

                CreateAnnouncementText(item);
                 _announcementList.Add(item);
            }

            NewAnnouncementAdded();
        }

        /// <summary>
        /// Fills AnnouncementText from a template whose optional parts become empty strings when
        /// their source is blank. The counter number is added only when it is not 0 and a counter
        /// name is present. The polite branch adds further wording around the same parts.
        /// </summary>
        private void CreateAnnouncementText(AnnouncementItem item)
        {
            var annTxt = "";
            var ticketNoStr = item.TicketNumber.ToString();
            var nameStr = item.Name ?? string.Empty;
            var counterNameStr = item.CounterName;
            var counterNumStr = item.CounterNumber.ToString();
            var queueNameStr = item.QueueName ?? string.Empty;
            var employeeNameStr = item.EmployeeName ?? string.Empty;
            if (item.AnnouncePolitely)
            {
                annTxt = $"نوبت شماره {ticketNoStr}، {(string.IsNullOrWhiteSpace(nameStr) ? "" : nameStr)}، {(string.IsNullOrWhiteSpace(queueNameStr) ? "" : $"از {queueNameStr}")}، لطفا {(string.IsNullOrWhiteSpace(counterNameStr) ? "" : $"به {counterNameStr}")} {((counterNumStr != "0" && !string.IsNullOrWhiteSpace(counterNameStr)) ? $"شماره {counterNumStr}" : "")}، {(string.IsNullOrWhiteSpace(employeeNameStr) ? "" : $"به {employeeNameStr}")} مراجعه نمایید";
            }
            else
            {
                annTxt = $"نوبت شماره {ticketNoStr}، {(string.IsNullOrWhiteSpace(nameStr) ? "" : nameStr)}، {(string.IsNullOrWhiteSpace(queueNameStr) ? "" : $"از {queueNameStr}")} {(string.IsNullOrWhiteSpace(counterNameStr) ? "" : $"به {counterNameStr}")} {((counterNumStr != "0" && !string.IsNullOrWhiteSpace(counterNameStr)) ? $"شماره {counterNumStr}" : "")}، {(string.IsNullOrWhiteSpace(employeeNameStr) ? "" : $"به {employeeNameStr}")}";
            }
            item.AnnouncementText = annTxt;
            // The hash names the audio file and carries the numbers for
            // RequestAnnouncementFileAsync. Counter 5 and ticket 42 give "_005_042"; D3 pads to at
            // least three digits, so ticket 1234 gives "_005_1234".
            item.Hash = $"_{item.CounterNumber.ToString("D3")}_{item.TicketNumber.ToString("D3")}";
        }

        private void NewAnnouncementAdded()
        {
            lock (_announceListLock)
            {
                // Moves each waiting item to creating before starting its file, so a later call
                // does not start the same item twice. The file request continues after the lock is
                // released.
                foreach (var item in _announcementList.Where(a => a.Status == "waiting"))
                {
                    item.Status = "creating";
                    RequestAnnouncementFileAsync(item);
                    if (_queueService.DotMatrixDisplayConfig != null)
                    {
                        // Dispatch to the dot matrix display runs on the thread pool only when a
                        // display config is set, and it runs apart from audio creation.
                        Task.Run(() => _queueService.DotMatrixDispatcher(item));
                    }
                }
            }
        }

        /// <summary>
        /// Parses the two numbers back out of the hash and asks the single-file service to build
        /// the mp3. The item is marked created or failed depending on whether the file then exists.
        /// The status changes only if the ticket is still listed, since the timer may have removed
        /// the item in the meantime.
        /// </summary>
        private async void RequestAnnouncementFileAsync(AnnouncementItem item)
        {
            if (string.IsNullOrWhiteSpace(item.AnnouncementText))
            {
                return;
            }
            if (!Directory.Exists(Path.Combine(_cacheRootPath, "Announcements")))
            {
                Directory.CreateDirectory(Path.Combine(_cacheRootPath, "Announcements"));
            }
            var filePath = Path.Combine(_cacheRootPath, "Announcements", item.Hash + ".mp3");
            // The pattern matches the "_counter_ticket" form written by CreateAnnouncementText:
            // group 1 is the counter number and group 2 is the ticket number.
            Match hashMatch = Regex.Match(item.Hash, @"_(\d+)_(\d+)");
            if (hashMatch.Success)
            {
                int counterNumber = int.Parse(hashMatch.Groups[1].Value);
                int ticketNumber = int.Parse(hashMatch.Groups[2].Value);
                _singleFileAnnouncementService.CreateNumberCounterAudio(ticketNumber, counterNumber, filePath);
            }
            // The file is checked even when the pattern did not match, so an mp3 already cached
            // under the same hash still counts as created.
            if (File.Exists(filePath))
            {
                lock (_announceListLock)
                {
                    var stillListed = _announcementList.Any(a => a.TicketId == item.TicketId);
                    if (stillListed)
                    {
                        item.Status = "created";
                    }
                }
            }
            else
            {
                lock (_announceListLock)
                {
                    var stillListed = _announcementList.Any(a => a.TicketId == item.TicketId);
                    if (stillListed)
                    {
                        item.Status = "failed";
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when no file exists for the hash, letting callers tell missing audio apart
        /// from a usable path.
        /// </summary>
        public string? GetAnnouncementFilePath(string announceHash)
        {
            var path = Path.Combine(_cacheRootPath, "Announcements", announceHash + ".mp3");
            if (!File.Exists(path))
            {
                return null;
            }
            return path;
        }

        /// <summary>
        /// Lets a display poll one item at a time. With no lastId, or a lastId that is no longer
        /// listed, it returns the newest created item, optionally filtered by counter or queue id.
        /// Otherwise it takes the first item submitted after lastId that is not failed or passed,
        /// and returns it only if it is already created. Example: after A come B, still creating,
        /// then C, created; polling with A returns null until B is created, so the display does not
        /// skip ahead.
        /// </summary>
        public AnnouncementItem? GetNextAnnouncement(Guid departmentId, Guid? lastId, Guid? queueOrCounterFilterId)
        {
            lock (_announceListLock)
            {
                if (lastId == null)
                {
                    if (queueOrCounterFilterId == null)
                    {
                        return _announcementList.Where(a => a.Status == "created").OrderBy(a => a.SubmitDate).LastOrDefault();
                    }
                    else
                    {
                        return _announcementList.Where(a => a.Status == "created" && (a.CounterId == queueOrCounterFilterId || a.QueueId == queueOrCounterFilterId)).OrderBy(a => a.SubmitDate).LastOrDefault();
                    }
                }
                var preItem = _announcementList.FirstOrDefault(a => a.Id == lastId);
                if (preItem == null)
                {
                    if (queueOrCounterFilterId == null)
                    {
                        return _announcementList.Where(a => a.Status == "created").OrderBy(a => a.SubmitDate).LastOrDefault();
                    }
                    else
                    {
                        return _announcementList.Where(a => a.Status == "created" && (a.CounterId == queueOrCounterFilterId || a.QueueId == queueOrCounterFilterId)).OrderBy(a => a.SubmitDate).LastOrDefault();
                    }
                }
                else
                {
                    if (queueOrCounterFilterId == null)
                    {
                        var nextItem = _announcementList.Where(a => a.Status != "failed" && a.Status != "passed" && a.SubmitDate > preItem.SubmitDate).OrderBy(a => a.SubmitDate).FirstOrDefault();
                        if (nextItem == null || nextItem.Status != "created")
                        {
                            return null;
                        }
                        return nextItem;
                    }
                    else
                    {
                        var nextItem = _announcementList.Where(a => a.Status != "failed" && a.Status != "passed" && a.SubmitDate > preItem.SubmitDate && (a.CounterId == queueOrCounterFilterId || a.QueueId == queueOrCounterFilterId)).OrderBy(a => a.SubmitDate).FirstOrDefault();
                        if (nextItem == null || nextItem.Status != "created")
                        {
                            return null;
                        }
                        return nextItem;
                    }
                }
            }
        }

        /// <summary>
        /// Marks every listed item for the ticket as passed, which removes those items from
        /// GetNextAnnouncement's results. The matches are copied under the lock and their status is
        /// set afterwards.
        /// </summary>
        public void PassTicketId(Guid ticketId)
        {
            IEnumerable<AnnouncementItem> items;
            lock (_announceListLock)
            {
                items = _announcementList.Where(f => f.TicketId == ticketId).ToList();
            }
            foreach (var a in items)
            {
                a.Status = "passed";
            }
        }


        /// <summary>
        /// Drops announcements submitted more than five minutes ago and deactivates the local queue
        /// once its deadline has passed. Example: activation at 14:00 sets the deadline to the next
        /// midnight, so the first tick at or after midnight, at most ten minutes later, clears the
        /// config.
        /// </summary>
        private void _checkupTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            lock (_announceListLock)
            {
                var now = DateTime.Now;
                var oldAnnounces = _announcementList.Where(f => f.SubmitDate.AddMinutes(5) < now).ToList();
                _announcementList.RemoveAll(f => f.SubmitDate.AddMinutes(5) < now);
            }
            if (QmsConfig.AutoDeactivationDate != null && QmsConfig.AutoDeactivationDate <= DateTime.Now)
            {
                this.DeactivateAsync();
            }
        }


        #endregion
    }
}

/*
 * Exposes HTTP endpoints for a local ticket queue: issuing numbered tickets, reading them,
 * summoning the next waiting ticket to a counter, recalling, revoking, passing to another queue,
 * delaying, and serving announcements with their audio files. All state lives in the QmsConfig
 * held by the injected QueueLocalService, which holds the department's queues and their counters
 * plus one shared ticket list. Mutating endpoints change those objects in place and then write the
 * whole config back with UpdateLocalQmsConfigFileAsync. Waiting order is not stored: a ticket
 * waits while it is neither revoked nor summoned, and queues are served in IssueDate order. That
 * is why pass and delay reorder tickets by rewriting IssueDate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValviNex.Models.Queue;
using ValviNex.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace TorlaVan.Controllers
{
    public class TicketController : SolreVo.Controllers.Helpers.SolreVoController<TicketController>
    {
        private readonly ILogger<TicketController> _logger;
        private readonly AppStaticsService _appStaticsService;
        private readonly QueueService _queueService;
        /// <summary>
        /// Holds the in-memory QmsConfig that every endpoint reads and edits directly, so changes
        /// are seen by later requests before or without a save.
        /// </summary>
        private readonly QueueLocalService _queueLocalService;

        /// <summary>
        /// Controllers are made per request, so the lock is static: one issue at a time reads,
        /// raises and saves a queue's last number and adds its ticket.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim IssueLock = new(1, 1);

        public TicketController(ILogger<TicketController> logger,
            AppStaticsService appStaticsService,
            QueueService queueService,
            QueueLocalService queueLocalService) : base(logger)
        {
            _logger = logger;
            _appStaticsService = appStaticsService;
            _queueService = queueService;
            _queueLocalService = queueLocalService;
        }

        /// <summary>
        /// Hands out the next number for a queue under IssueLock and records the ticket as waiting.
        /// It returns the new ticket together with the count of tickets now waiting in that queue.
        /// </summary>
        [HttpPost("/Api/v1/Ticket/Issue/{apiKey}/{queueId}/{hasProfile}")]
        public async Task<IActionResult> IssueTicketAsync([FromBody] TicketProfileForAddApiDto? ticketProfileForAddApiDto, Guid queueId,string apiKey, bool hasProfile,[FromQuery] string reservationCode, [FromQuery] bool isQrCode = false)
        {
            if (!ModelState.IsValid)
            {
                return ModelStateNotValid(ModelState);
            }
            // One timestamp is taken up front so the ticket's IssueDate, the queue's
            // LastTicketIssuedDate and the response all carry the same value.
            DateTime issueDatetime = DateTime.Now;
            DepartmentApiDto? department = _queueLocalService.QmsConfig.Department;
            if (department == null)
            {
                return NotFound();
            }

            QueueApiDto? queue = department.Queues.FirstOrDefault(f => f.Id == queueId);
            if (queue == null)
            {
                return NotFound();
            }

            // Reading LastIssuedTicketNumber, storing the new number and adding the ticket happen
            // inside the lock, so two concurrent issues cannot get the same number.
            await IssueLock.WaitAsync();
            int ticketNumber = queue.LastIssuedTicketNumber;
            // A zero or negative last number restarts the sequence at 1. Otherwise the number is
            // one past the last.
            if (ticketNumber <= 0)
            {
                ticketNumber = 1;
            }
            else
            {
                ticketNumber += 1;
            }

            // The Min/Max range is applied only when Min is below Max. For example, with Min 10
            // and Max 20, a last number of 5 gives 6, which is raised to 10. A last number of 19
            // gives 20, which meets Max and wraps back to 10.
            if (queue.MinTicketNumber < queue.MaxTicketNumber)
            {
                if (ticketNumber < queue.MinTicketNumber)
                {
                    ticketNumber = queue.MinTicketNumber;
                }

                if (ticketNumber >= queue.MaxTicketNumber && queue.MaxTicketNumber > 0 && queue.MinTicketNumber >= 1)
                {
                    ticketNumber = queue.MinTicketNumber;
                }
            }

            TicketApiDto newTicket = new TicketApiDto()
            {
                Id = Guid.NewGuid(),
                QueueId = queueId,
                Number = ticketNumber,
                DisplayNumber = string.Empty,
                IssueDate = issueDatetime,
                SummonDate = null,
                IsSummoned = false,
                IsRevoked = false,
                IsAnnounced = false,
                TicketProfile = null
            };

            queue.LastIssuedTicketNumber = ticketNumber;
            queue.LastTicketIssuedDate = issueDatetime;
            _queueLocalService.QmsConfig.Tickets.Add(newTicket);
            await _queueLocalService.UpdateLocalQmsConfigFileAsync();

            // Counted while still holding the lock, so the waiting count includes the ticket just
            // added.
            int queueLength = _queueLocalService.QmsConfig.Tickets.Count(t => t.QueueId == queueId && !t.IsRevoked && !t.IsSummoned);
            IssueLock.Release();
            // The out-of-order, summoned and served flags and the position are fixed values here,
            // not read from the ticket.
            return Ok(new
            {
                ResultData = new
                {
                    ticket = new
                    {
                        id = newTicket.Id,
                        queueId = newTicket.QueueId,
                        ticketNumber = newTicket.Number,
                        ticketDisplayNumber = string.Empty,
                        issueDate = issueDatetime,
                        ticketIsOutOfOrder = false,
                        isSummoned = false,
                        isServed = false,
                        queueLength,
                        ticketNumberInQueue = 0
                    }
                }
            });
        }

        [HttpGet("/Api/v1/Ticket/{departmentId}/{ticketId}")]
        public async Task<IActionResult> GetTicketByIdAsync(Guid ticketId, Guid departmentId)
        {
            // Finds the ticket by id across the whole ticket list; departmentId plays no part in
            // the lookup.
            TicketApiDto? ticket = _queueLocalService.QmsConfig.Tickets.FirstOrDefault(t => t.Id == ticketId);
            if (ticket == null)
            {
                return NotFound();
            }

            return Ok(new
            {
                ResultData = new
                {
                    ticket = ticket,
                }
            });
        }

        [HttpGet("/Api/v1/Tickets/{queueId}/{counterId}/{revoked}/{summoned}")]
        public async Task<IActionResult> GetTicketsForCounterWaitingAsync(Guid queueId, Guid counterId, bool revoked, bool summoned)
        {
            if (!ModelState.IsValid)
            {
                return ModelStateNotValid(ModelState);
            }

            // Matches the revoked and summoned flags exactly, so false/false lists the tickets
            // still waiting. The result is sorted by issue time and returned under the key
            // "queues".
            List<TicketApiDto> tickets = _queueLocalService.QmsConfig.Tickets
                .Where(t => t.QueueId == queueId
                    && t.IsRevoked == revoked
                    && t.IsSummoned == summoned).ToList();
            return Ok(new
            {
                ResultData = new
                {
                    queues = tickets.OrderBy(t => t.IssueDate),
                }
            });
        }

        [HttpGet("/Api/v1/Ticket/LastSummoned/{counterId}")]
        public async Task<IActionResult> GetLastSummonedAsync(Guid counterId)
        {
            if (!ModelState.IsValid)
            {
                return ModelStateNotValid(ModelState);
            }

            // Among the non-revoked tickets summoned to this counter, picks the one with the
            // latest IssueDate, not the latest SummonDate.
            TicketApiDto? ticket = _queueLocalService.QmsConfig.Tickets
                .Where(t => t.CounterId == counterId 
                    && !t.IsRevoked 
                    && t.IsSummoned)
                .OrderByDescending(t=>t.IssueDate)
                .FirstOrDefault();
            if (ticket == null)
            {
                return NotFound();
            }

            return Ok(new
            {
                ResultData = new
                {
                    ticket = ticket,
                }
            });
        }

        /// <summary>
        /// Optionally closes the counter's previous ticket, then summons either the oldest waiting
        /// ticket of the queue or a named out-of-order ticket. The summoned ticket is bound to the
        /// counter, announced, and saved.
        /// </summary>
        [HttpPost("/Api/v1/Ticket/Summon/{queueId}/{counterId}/")]
        public async Task<IActionResult> SummonTicketWithPayloadAsync(Guid queueId, Guid counterId, [FromQuery] string? serviceProvided, [FromQuery] string? doneTicket, [FromQuery] Guid? outOfOrderTicketId, [FromBody] PreviousTicketStatusApiDto previousTicketStatusApiDto)
        {
            // The done ticket is marked before the counter is validated. A doneTicket value that
            // is not a GUID, or names no ticket, is ignored.
            if (!string.IsNullOrWhiteSpace(doneTicket))
            {
                if (Guid.TryParse(doneTicket, out Guid doneTicketId))
                {
                    TicketApiDto? doneTicketResult = _queueLocalService.QmsConfig.Tickets.FirstOrDefault(t => t.Id == doneTicketId);
                    if (doneTicketResult != null)
                    {
                        doneTicketResult.IsDone = true;
                        doneTicketResult.DoneDate = DateTime.Now;
                    }
                }
            }

            // The counter is searched across all queues of the department, not only the queue in
            // the route.
            CounterApiDto? counter = _queueLocalService.QmsConfig.Department.Queues
                .SelectMany(f => f.Counters)
                .FirstOrDefault(c => c.Id == counterId);
            if(counter == null)
            {
                return BadRequest();
            }

            TicketApiDto? ticket = default;
            if (outOfOrderTicketId == null)
            {
                // The earliest IssueDate among waiting tickets is the head of the queue. An empty
                // queue answers 400.
                ticket = _queueLocalService.QmsConfig.Tickets
                        .Where(t => t.QueueId == queueId 
                            && !t.IsRevoked
                            && !t.IsSummoned)
                        .OrderBy(t => t.IssueDate)
                        .FirstOrDefault();
                if (ticket == null)
                {
                    return BadRequest();
                }
            }
            else
            {
                // An unknown out-of-order id answers 200 with an empty ResultData instead of an
                // error.
                ticket = _queueLocalService.QmsConfig.Tickets.FirstOrDefault(f => f.Id == outOfOrderTicketId);
                if(ticket == null)
                {
                    return Ok(new
                    {
                        ResultData =string.Empty
                    });
                }
            }
            // Applies to both paths, so an out-of-order ticket already summoned or revoked is
            // rejected.
            if (ticket.IsSummoned || ticket.IsRevoked)
            {
                return BadRequest();
            }

            // Both the id and the counter object are stored, because Recall and the announcement
            // read ticket.Counter.
            ticket.CounterId = counter.Id;
            ticket.Counter = counter;

            ticket.IsSummoned = true;
            ticket.SummonDate = DateTime.Now;

            // Announces the ticket number with the counter number, a fixed label string and empty
            // text arguments. The save comes after, so the announcement is queued even if the save
            // fails.
            _queueLocalService.Announce(ticket.Id, ticket.Counter.Id, ticket.QueueId,
                    _queueLocalService.QmsConfig.Department.Id, ticket.Number, "", "", "", "باجه", ticket.Counter.Number, false);

            await _queueLocalService.UpdateLocalQmsConfigFileAsync();
            return Ok(new
            {
                ResultData = new
                {
                    ticket = ticket,
                }
            });
        }

        /// <summary>
        /// Repeats the announcement for a ticket already bound to a counter, without changing the
        /// ticket or saving. Tickets never summoned have no Counter and get 404.
        /// </summary>
        [HttpGet("/Api/v1/Ticket/Recall/{ticketId}")]
        public async Task<IActionResult> RecallTicketAsync(Guid ticketId)
        {
            TicketApiDto? ticket = _queueLocalService.QmsConfig.Tickets.FirstOrDefault(f => f.Id == ticketId);
            if (ticket == null || ticket.Counter == null)
            {
                return NotFound();
            }

            _queueLocalService.Announce(ticket.Id, ticket.Counter.Id, ticket.QueueId,
                    _queueLocalService.QmsConfig.Department.Id, ticket.Number, "", "", "", "باجه", ticket.Counter.Number, false);

            return Ok();
        }

        [HttpGet("/Api/v1/Ticket/Announce/{apiKey}/{departmentId}/{lastAnnouncementId}")]
        public async Task<IActionResult> GetNextAnnouncementAsync(Guid departmentId, string lastAnnouncementId, string apiKey, [FromQuery] string? filterId)
        {
            Guid? lastId = null;
            // The literal "non" stands for no previous announcement; any other value must be a
            // GUID or the call answers 400.
            if (lastAnnouncementId != "non")
            {
                if (!Guid.TryParse(lastAnnouncementId, out Guid parsedLastId))
                {
                    return BadRequest();
                }

                lastId = parsedLastId;
            }

            Guid? queueOrCounterFilterId = null;
            // A filter that is not a GUID is swallowed and treated as no filter.
            if (!string.IsNullOrWhiteSpace(filterId))
            {
                try
                {
                    queueOrCounterFilterId = Guid.Parse(filterId);
                }
                catch
                {
                }
            }

            AnnouncementItem? next = _queueLocalService.GetNextAnnouncement(departmentId, lastId, queueOrCounterFilterId);
            return Ok(new
            {
                ResultData = new
                {
                    announcement = next,
                }
            });
        }

        /// <summary>
        /// Maps the hash to a file path through the service; an empty path means no file and
        /// answers 404.
        /// </summary>
        [HttpGet("/Api/v1/Ticket/Announce/File/{apiKey}/{announceHash}")]
        public async Task<IActionResult> GetAnnouncementFileAsync(string announceHash, string apiKey)
        {
            string filePath = _queueLocalService.GetAnnouncementFilePath(announceHash);
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return NotFound();
            }

            // Range processing lets audio players request parts of the file for seeking or
            // resuming.
            return PhysicalFile(filePath, "audio/mpeg", enableRangeProcessing: true);
        }

        [HttpGet("/Api/v1/Ticket/Revoke/{counterId}/{ticketId}")]
        public async Task<IActionResult> RevokeTicketAsync(Guid ticketId, Guid counterId)
        {
            // Only a waiting ticket can be revoked. A summoned or already revoked ticket answers
            // 400.
            TicketApiDto? ticket = _queueLocalService.QmsConfig.Tickets.FirstOrDefault(f => f.Id == ticketId);
            if (ticket == null)
            {
                return NotFound();
            }

            if(ticket.IsSummoned || ticket.IsRevoked)
            {
                return BadRequest();
            }
            
            ticket.IsRevoked = true;
            await _queueLocalService.UpdateLocalQmsConfigFileAsync();
            return Ok();
        }

        /// <summary>
        /// Moves a ticket to another active queue, records which queue passed it and when, and
        /// resets it to waiting. Both the ticket's current queue and the target queue must exist
        /// and be active.
        /// </summary>
        [HttpGet("/Api/v1/Ticket/Pass/{counterId}/{ticketId}/{queueId}")]
        public async Task<IActionResult> PassTicketAsync(Guid ticketId, Guid queueId, Guid counterId)
        {
            TicketApiDto? ticket = _queueLocalService.QmsConfig.Tickets.FirstOrDefault(f => f.Id == ticketId);
            if (ticket == null)
            {
                return NotFound();
            }

            QueueApiDto? queueForTicket = _queueLocalService.QmsConfig.Department.Queues.FirstOrDefault(f => f.Id == ticket.QueueId);
            if (queueForTicket == null || !queueForTicket.IsActive)
            {
                return BadRequest();
            }

            QueueApiDto? queueToPass = _queueLocalService.QmsConfig.Department.Queues.FirstOrDefault(f => f.Id == queueId);
            if (queueToPass == null || !queueToPass.IsActive)
            {
                return BadRequest();
            }

            Guid passingQueueId = queueForTicket.Id;
            Guid departmentId = queueForTicket.DepartmentId;
            // PassedByQueueId is a comma-separated history of "queueId#time," entries. A new entry
            // is appended, with a leading comma added when the stored text lacks a trailing one.
            string passedByQueueId = $"{passingQueueId.ToString().ToLower()}#{DateTime.Now.ToString()},";
            if (!string.IsNullOrWhiteSpace(ticket.PassedByQueueId))
            {
                if(ticket.PassedByQueueId.EndsWith(","))
                {
                    passedByQueueId = ticket.PassedByQueueId + $"{passingQueueId.ToString().ToLower()}#{DateTime.Now.ToString()},";
                }
                else
                {
                    passedByQueueId = ticket.PassedByQueueId + $",{passingQueueId.ToString().ToLower()}#{DateTime.Now.ToString()},";
                }
            }

            bool okForIsSummoned = ticket.IsSummoned;
            DateTime? okForSummonDate = ticket.SummonDate;
            
            // Clearing revoked, summoned, announced and counter data makes the ticket waiting
            // again in the target queue.
            ticket.IsRevoked = false;
            ticket.IsSummoned = false;
            ticket.IsAnnounced = false;
            ticket.SummonDate = null;
            ticket.PassedByQueueId = passedByQueueId;
            ticket.QueueId = queueId;
            ticket.CounterId = null;
            ticket.Counter = null;
            // A fresh IssueDate places the ticket behind every ticket already waiting in the
            // target queue.
            ticket.IssueDate = DateTime.Now;

            // PassTicketId runs on the thread pool and the request does not wait for it.
            _ = Task.Run(() =>
            {
                _queueLocalService.PassTicketId(ticket.Id);
            });

            await _queueLocalService.UpdateLocalQmsConfigFileAsync();
            return Ok();
        }

        /// <summary>
        /// Moves a ticket back into the waiting list just behind the ticket found after skipping
        /// count waiting tickets of its queue, and flags it as delayed.
        /// </summary>
        [HttpGet("/Api/v1/Ticket/Delay/{counterId}/{ticketId}/{count}")]
        public async Task<IActionResult> DelayTicketAsync(Guid ticketId, Guid counterId, int count)
        {
            TicketApiDto? ticketToBeDelayed = _queueLocalService.QmsConfig.Tickets.FirstOrDefault(f => f.Id == ticketId);
            if (ticketToBeDelayed == null)
            {
                return NotFound();
            }

            // The ticket being delayed is itself counted here if it is still waiting. For example,
            // with waiting A at 10:00, B at 10:01 and C at 10:02 and count 2, the skip lands on C.
            // The ticket then gets 10:02:01 and sorts right after C.
            TicketApiDto? ticket = _queueLocalService.QmsConfig.Tickets
                        .Where(t => t.QueueId == ticketToBeDelayed.QueueId
                            && !t.IsRevoked
                            && !t.IsSummoned)
                        .OrderBy(t => t.IssueDate)
                        .Skip(count)
                        .FirstOrDefault();

            // When count reaches past the last waiting ticket, the ticket goes to the end of the
            // queue with the current time.
            if (ticket == null)
            {
                ticketToBeDelayed.IssueDate = DateTime.Now;
            }
            else
            {
                ticketToBeDelayed.IssueDate = ticket.IssueDate + TimeSpan.FromSeconds(1);
            }

            // The same reset as in pass, so a summoned ticket returns to waiting and loses its
            // counter.
            ticketToBeDelayed.IsRevoked = false;
            ticketToBeDelayed.IsSummoned = false;
            ticketToBeDelayed.IsAnnounced = false;
            ticketToBeDelayed.SummonDate = null;
            ticketToBeDelayed.CounterId = null;
            ticketToBeDelayed.Counter = null;
            ticketToBeDelayed.IsDelayed = true;
            await _queueLocalService.UpdateLocalQmsConfigFileAsync();
            return Ok();
        }
    }
}

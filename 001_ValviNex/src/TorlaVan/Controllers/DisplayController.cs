using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValviNex.Models;
using ValviNex.Models.Queue;
using ValviNex.Services;
using SolreVo.Controllers.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace TorlaVan.Controllers;

public class DisplayController : SolreVoController<DisplayController>
{
    private readonly ILogger<DisplayController> _logger;
    private readonly AppStaticsService _appStaticsService;
    private readonly QueueService _queueService;
    private readonly QueueLocalService _queueLocalService;


    public DisplayController(ILogger<DisplayController> logger, AppStaticsService appStaticsService,
        QueueService queueService, QueueLocalService queueLocalService) : base(logger)
    {
        _logger = logger;
        _appStaticsService = appStaticsService;
        _queueService = queueService;
        _queueLocalService = queueLocalService;
    }

    [HttpGet("/Api/v1/Display/{apiKey}/{departmentId}/")]
    public async Task<IActionResult> GetDepartmentDisplay(Guid departmentId, string apiKey,
        [FromQuery] bool isQrCode)
    {
        // Only tickets assigned to a counter, summoned and not revoked are shown.
        var tickets = _queueLocalService.QmsConfig.Tickets.Where(t=>t.CounterId != null && !t.IsRevoked && t.IsSummoned).ToList();
        
        // Keeps one ticket per counter, the most recently summoned one. For example, tickets
        // summoned to one counter at 10:00 and 10:05 show only the 10:05 ticket. Each ticket's
        // Counter must be loaded, or the ThenBy sort throws.
        tickets = tickets
            .GroupBy(b => b.CounterId)
            .Select(grouping => grouping.OrderByDescending(b => b.SummonDate).First())
            .OrderBy(t => t.QueueId)
            .ThenBy(t => t.Counter.Number)
            .ToList();
        
        // With no matching tickets this returns an empty list, not 404.
        return Ok(new { Data = new { Result = tickets } });
    }
}

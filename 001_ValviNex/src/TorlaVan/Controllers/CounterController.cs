using System;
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

/// <summary>
/// Counter controller.
/// </summary>
public class CounterController : SolreVoController<CounterController>
{
    private readonly ILogger<CounterController> _logger;
    private readonly AppStaticsService _appStaticsService;
    private readonly QueueService _queueService;
    private readonly QueueLocalService _queueLocalService;
    
    public CounterController(ILogger<CounterController> logger, AppStaticsService appStaticsService, QueueService queueService, QueueLocalService queueLocalService) : base(logger)
    {
        _logger = logger;
        _appStaticsService = appStaticsService;
        _queueService = queueService;
        _queueLocalService = queueLocalService;
    }
    
    /// <summary>
    /// Gets a counter
    /// </summary>
    /// <param name="id">The EF internal id of the counter.</param>
    /// <returns>The Counter</returns>
    /// <response code="200">Returns the Counter</response>
    /// <response code="404">If the counter is not found</response>
    [HttpGet("/Api/v1/Counter/{id}")]
    public async Task<IActionResult> GetCounterAsync(Guid id)
    {
        // The route has no type constraint, so an id that is not a Guid fails binding and returns
        // 400 with the binding errors.
        if (!ModelState.IsValid)
        { 
            return ModelStateNotValid(ModelState);
        }
        
        // The counter is read from the locally held QMS config and not through QueueService.
        var qmsConfig = _queueLocalService.QmsConfig;
        
        var department = qmsConfig.Department;
        // With no department configured no counter can exist, so the result is 404.
        if (department == null)
        {
            return NotFound();
        }
        
        // Searches the counters of every queue in the department. If an id appears twice, the
        // first match wins.
        var counter = department.Queues.SelectMany(f=>f.Counters).FirstOrDefault(f=>f.Id == id);
        
        if (counter == null)
        {
            return NotFound();
        }
        
        // Clients read the counter from Data.Result. Info is always false here.
        return Ok(new { Data = new { Result = counter, Info = false } });
    }
    
    [HttpGet("/Api/v1/Counter/{id}/PassKey/{PassKey}")]
    public async Task<IActionResult> CheckCounterPassKeyAsync(Guid id, string passKey)
    {
        return Ok();
    }
}

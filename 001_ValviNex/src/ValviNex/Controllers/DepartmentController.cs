/*
 * Exposes three GET routes that return the department stored in the local queue configuration.
 * Each route first rejects requests whose route or query values fail model binding. Each then
 * answers 404 when the queue service has no default department. Otherwise every route returns the
 * same configured department, whatever id, counter or key the caller passes.
 */
using ValviNex.Models.Queue;
using ValviNex.Services;
using SolreVo.Controllers.Helpers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace ValviNex.Controllers
{
    public class DepartmentController : SolreVoController<DepartmentController>
    {
        private readonly ILogger<DepartmentController> _logger;
        private readonly AppStaticsService _appStaticsService;
        private readonly QueueService _queueService;
        private readonly QueueLocalService _queueLocalService;

        /// <summary>
        /// The base controller receives the logger and supplies the ModelStateNotValid response
        /// helper.
        /// </summary>
        public DepartmentController(ILogger<DepartmentController> logger, AppStaticsService appStaticsService, QueueLocalService queueLocalService, QueueService queueService)
            : base(logger)
        {
            _logger = logger;
            _appStaticsService = appStaticsService;
            _queueLocalService = queueLocalService;
            _queueService = queueService;
        }
        [HttpGet("/Api/v1/Department/{id}")]
        public async Task<IActionResult> GetDepartmentAsync(System.Guid id)
        {
            if (!ModelState.IsValid) return ModelStateNotValid(ModelState);
            // The default department only gates the response; the returned value comes from the
            // local queue configuration instead.
            if (_queueService.DefaultDepartment == null) return NotFound();
            return Ok(new { data = new { value = _queueLocalService.QmsConfig.Department } });
        }

        [HttpGet("/Api/v1/Department/{id}/Counter/{counterId}")]
        public async Task<IActionResult> GetDepartmentForCounterAsync(System.Guid id, System.Guid? counterId)
        {
            if (!ModelState.IsValid) return ModelStateNotValid(ModelState);

            if (!ModelState.IsValid) return ModelStateNotValid(ModelState);
            if (_queueService.DefaultDepartment == null) return NotFound();
            return Ok(new { data = new { value = _queueLocalService.QmsConfig.Department } });
        }

        [HttpGet("/Api/v1/Department/{apiKey}/{id}")]
        public async Task<IActionResult> GetDepartmentAsync(System.Guid id, string apiKey, [FromQuery] bool isQrCode = false)
        {
            if (!ModelState.IsValid) return ModelStateNotValid(ModelState);

            if (!ModelState.IsValid) return ModelStateNotValid(ModelState);
            if (_queueService.DefaultDepartment == null) return NotFound();
            // The result is wrapped as data.value, the same shape the other two routes use.
            return Ok(new { data = new { value = _queueLocalService.QmsConfig.Department } });
        }

    }
}

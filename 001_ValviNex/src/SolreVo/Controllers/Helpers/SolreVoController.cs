using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;

namespace SolreVo.Controllers.Helpers;

/// <summary>
/// Base controller whose helpers return the helper's own name (via nameof) as the response body, so
/// clients match on these strings and renaming a helper changes what they receive.
/// </summary>
public class SolreVoController<T> : Controller
{
    private readonly ILogger<T> _logger;
    
    public SolreVoController(ILogger<T> logger)
    {
        _logger = logger;
    }
    
    /// <summary>
    /// Returns conflict result, Handling Concurrency Conflicts
    /// </summary>
    /// <param name="entity">Name of entity</param>
    /// <param name="id">Id of entity</param>
    /// <returns>ActionResult</returns>
    public ActionResult DeleteConflict(string entity, string id)
    {
        // The body carries the entity name and id so the client can tell which record hit the
        // concurrency conflict.
        return Conflict(new { entity, id });
    }

    public ActionResult NotInStock()
    {
        return BadRequest(nameof(NotInStock));
    }
    
    public ActionResult RequiresCredit()
    {
        return BadRequest(nameof(RequiresCredit));
    }
    
    public ActionResult NameAlreadyExisted()
    {
        return BadRequest(nameof(NameAlreadyExisted));
    }
    
    public ActionResult NotActive()
    {
        return BadRequest(nameof(NotActive));
    }
    
    public ActionResult ServerError()
    {
        // Returns status 500 with the helper name as a plain string body, not a problem-details
        // object.
        return StatusCode(StatusCodes.Status500InternalServerError, nameof(ServerError));
    }
    
    public ActionResult PasswordError()
    {
        return BadRequest(nameof(PasswordError));
    }
    
    public ActionResult AccountLocked()
    {
        return BadRequest(nameof(AccountLocked));
    }

    public ActionResult ClientSuspended()
    {
        return BadRequest(nameof(ClientSuspended));
    }

    public ActionResult SignInNotSucceeded()
    {
        // Status 500 with a string body, unlike the other sign-in helpers, which return 400.
        return StatusCode(StatusCodes.Status500InternalServerError, nameof(SignInNotSucceeded));
    }

    public ActionResult SignInClientNotFound()
    {
        return StatusCode(StatusCodes.Status400BadRequest, nameof(SignInClientNotFound));
    }

    public ActionResult RegisterDuplicateUserNameError()
    {
        // A duplicate user name gives status 500 here, not 400.
        return StatusCode(StatusCodes.Status500InternalServerError, nameof(RegisterDuplicateUserNameError));
    }

    public ActionResult RegisterNotSucceeded()
    {
        return StatusCode(StatusCodes.Status500InternalServerError, nameof(RegisterNotSucceeded));
    }

    public ActionResult NotEnoughDeposit()
    {
        return BadRequest(nameof(NotEnoughDeposit));
    }

    public ActionResult NotEnoughPoints()
    {
        return BadRequest(nameof(NotEnoughPoints));
    }

    public ActionResult SubscriptionLessThanDisplayCountError()
    {
        return BadRequest(nameof(SubscriptionLessThanDisplayCountError));
    }

    public ActionResult SubscriptionLessThanStorageError()
    {
        return BadRequest(nameof(SubscriptionLessThanStorageError));
    }

    public ActionResult TicketNoLongerOpen()
    {
        return BadRequest(nameof(TicketNoLongerOpen));
    }

    public ActionResult ModelStateNotValid(ModelStateDictionary modelState)
    {
        // Passing the whole dictionary makes the 400 body list the errors for each field.
        return BadRequest(modelState);
    }

    public ActionResult UrlNotLocal()
    {
        return BadRequest(nameof(UrlNotLocal));
    }

    public ActionResult SmsCodeNotValid()
    {
        return BadRequest(nameof(SmsCodeNotValid));
    }
    
    public ActionResult TokenNotConfirmed()
    {
        return BadRequest(nameof(TokenNotConfirmed));
    }

    public ActionResult ResourceDeleteError()
    {
        return BadRequest(nameof(ResourceDeleteError));
    }

    public ActionResult ApiKeyNotValid()
    {
        return BadRequest(nameof(ApiKeyNotValid));
    }

    public ActionResult OrderExpired()
    {
        return BadRequest(nameof(OrderExpired));
    }    
    
    public ActionResult DisplayRegisteredByAnotherAgent()
    {
        return BadRequest(nameof(DisplayRegisteredByAnotherAgent));
    }
    
    public ActionResult AgentLicenseNotValid()
    {
        return BadRequest(nameof(AgentLicenseNotValid));
    }
    
    public ActionResult PhoneNumberNotConfirmed()
    {
        return BadRequest(nameof(PhoneNumberNotConfirmed));
    }
    
    public ActionResult TfaTokenNotValid()
    {
        return BadRequest(nameof(TfaTokenNotValid));
    }

    public ActionResult SignInTimeNotAllowedForUser()
    {
        return BadRequest(nameof(SignInTimeNotAllowedForUser));
    }

    /// <summary>
    /// Maps a manager outcome to an HTTP result. Ok, NotFound and BadRequest carry no body.
    /// BadRequest and RepoResultError give the same empty 400, so a client cannot tell them apart.
    /// </summary>
    public ActionResult ManagerResult(ManagerResponse managerResponse)
    {
        switch (managerResponse)
        {
            case ManagerResponse.Ok:
                return Ok();
            case ManagerResponse.NotEnoughDeposit:
                return NotEnoughDeposit();
            case ManagerResponse.NotEnoughPoints:
                return NotEnoughPoints();
            case ManagerResponse.NotFound:
                return NotFound();
            case ManagerResponse.BadRequest:
                return BadRequest();
            case ManagerResponse.RepoResultError:
                return BadRequest();
            case ManagerResponse.ServerError:
                return ServerError();
            case ManagerResponse.SubscriptionLessThanDisplayCountError:
                return SubscriptionLessThanDisplayCountError();
            case ManagerResponse.SubscriptionLessThanStorageError:
                return SubscriptionLessThanStorageError();
        }
        
        // Any ManagerResponse value without a case above ends as a 500 ServerError.
        return ServerError();
    }
}

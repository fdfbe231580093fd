/*
 * Result codes for a manager: success, request, lookup and server errors, and deposit, points and
 * subscription-limit failures.
 */
namespace SolreVo.Controllers.Helpers
{
    public enum ManagerResponse
    {
        Ok,
        BadRequest,
        NotFound,
        ServerError,
        NotEnoughDeposit,
        NotEnoughPoints,

        RepoResultError,
        SubscriptionLessThanDisplayCountError,
        SubscriptionLessThanStorageError,
    }
}

/*
 * Outcomes of a send: created, duplicate or unchanged, trade lookup, request, auth, rate-limit,
 * server and network failures.
 */
namespace Sytabex.Networking
{
    public enum SendResult
    {
        Created,
        Duplicate,
        Unchanged,
        NoOpenTrade,
        AmbiguousTrade,
        InvalidRequest,
        Unauthorized,
        Forbidden,
        Unprocessable,
        RateLimited,
        ServerError,
        NetworkError
    }
}

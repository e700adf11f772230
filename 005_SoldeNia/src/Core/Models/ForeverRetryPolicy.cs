/*
 * SignalR reconnect policy that never stops retrying and waits five seconds between attempts.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace SoldeNia.Core.Models;

public class ForeverRetryPolicy : IRetryPolicy
{
    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        return TimeSpan.FromSeconds(5);
    }
}

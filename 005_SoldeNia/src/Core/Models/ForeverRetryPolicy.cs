using System;
using Microsoft.AspNetCore.SignalR.Client;

namespace SoldeNia.Core.Models
{
    /// <summary>
    /// A hub reconnect policy that never gives up: quick retries at first, then one every ten
    /// seconds.
    /// </summary>
    public class ForeverRetryPolicy : IRetryPolicy
    {
        public TimeSpan? NextRetryDelay(RetryContext retryContext) =>
            retryContext.PreviousRetryCount < 5
                ? TimeSpan.FromSeconds(retryContext.PreviousRetryCount * 2)
                : TimeSpan.FromSeconds(10);
    }
}

/*
 * Returns a task that completes once the token is cancelled, so callers can await cancellation. A
 * token that can never be cancelled yields a task that never completes.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Radzen.Server
{
    public static class CancellationTokenExtensions
    {
        public static Task WaitAsync(this CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            cancellationToken.Register(sender =>
                {
                    tcs.SetResult(true);
                }, tcs);

            // An already cancelled token gets a completed task straight away.
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.CompletedTask;
            }

            return tcs.Task;
        }
    }
}

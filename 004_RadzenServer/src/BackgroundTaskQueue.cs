/*
 * Runs queued asynchronous work items one after another on a hosted background service.
 * QueueBackgroundWorkItem enqueues a delegate and then raises the semaphore count by one. The
 * service loop awaits DequeueAsync, which waits on that semaphore before it takes the next item.
 * Each item then runs with the host's stopping token.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Radzen.Server;

/// <summary>
/// Queued Hosted Service
/// </summary>
/// <param name="queue"></param>
public class LoggerService(IBackgroundTaskQueue queue) : BackgroundService
{
    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await BackgroundProcessing(stoppingToken);
    }

    private async Task BackgroundProcessing(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // When the token is cancelled during the wait, WaitAsync throws
            // OperationCanceledException; this call sits outside the try, so that ends the loop
            // and ExecuteAsync.
            var task = await queue.DequeueAsync(stoppingToken);
            
            try
            {
                // Items run strictly in sequence, since the next dequeue waits for this one to
                // complete; an exception from an item is caught so the loop keeps going.
                await task(stoppingToken);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <inheritdoc />
    public override async Task StopAsync(CancellationToken stoppingToken)
    {
        await base.StopAsync(stoppingToken);
    }
}

/// <summary>
/// Background task queue
/// </summary>
public class BackgroundTaskQueue : IBackgroundTaskQueue
{
    private readonly ConcurrentQueue<Func<CancellationToken, Task>> workItems = new ConcurrentQueue<Func<CancellationToken, Task>>();
    private readonly SemaphoreSlim signal = new SemaphoreSlim(0);

    /// <inheritdoc />
    public void QueueBackgroundWorkItem(Func<CancellationToken, Task> workItem)
    {
        workItems.Enqueue(workItem);
        // Releasing after Enqueue means a waiter woken by this count finds the item already in the
        // queue.
        signal.Release();
    }

    /// <inheritdoc />
    public async Task<Func<CancellationToken, Task>> DequeueAsync(CancellationToken cancellationToken)
    {
        await signal.WaitAsync(cancellationToken);

        workItems.TryDequeue(out var workItem);

        return workItem;
    }
}

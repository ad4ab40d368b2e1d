/*
 * Sends output messages to every client on the project hub as "didLogMessage" events with an
 * "output" level. The sends are queued as background work items rather than sent inline, and info
 * messages are dropped.
 */
using Microsoft.AspNetCore.SignalR;

namespace Radzen.Server
{
    public class Logger : ILogger
    {
        public Logger(IBackgroundTaskQueue queue, IHubContext<ProjectHub> hub)
        {
            this.queue = queue;
            this.hub = hub;
        }

        readonly IBackgroundTaskQueue queue;
        readonly IHubContext<ProjectHub> hub;

        public void Log(string logLevel, string message)
        {
            // Null messages are skipped before anything is queued.
            if (message != null)
            {
                queue.QueueBackgroundWorkItem(token =>
                {
                    return hub.Clients.All.SendAsync("didLogMessage", logLevel, message, cancellationToken: token);
                });
            }
        }

        public void Info(string message)
        {
        }

        public void Output(string message)
        {
            Log("output", message);
        }
    }
}

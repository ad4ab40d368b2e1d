namespace Radzen.Server
{
    /// <summary>
    /// The server's log: Info for diagnostics, Output for what the IDE shows as build output.
    /// </summary>
    public interface ILogger
    {
        void Info(string message);

        void Output(string message);
    }

    public interface IBackgroundTaskQueue
    {
        void QueueBackgroundWorkItem(Func<CancellationToken, Task> workItem);

        Task<Func<CancellationToken, Task>> DequeueAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Writes the files a template generates; both members answer whether the file was written.
    /// </summary>
    public interface ITemplateWriter
    {
        bool CopyFile(string source, string dest, bool overwrite);

        Task<bool> WriteFileAsync(string dest, string contents, bool overwrite);
    }
}

/*
 * Watches a directory tree for C# source changes and reports them in delayed, deduplicated
 * batches. Each event outside an obj folder is queued under a shared lock. The first event of a
 * burst starts a 50 ms delay, and a delay that ends after newer events have arrived schedules
 * another one. When a delay passes with no newer event, the queue is collapsed per path, handed to
 * Changed and cleared. Disposing stops the underlying watcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Radzen.Server
{
    /// <summary>
    /// One recorded file-system event; When holds DateTime ticks taken when the event was queued
    /// and orders events during deduplication.
    /// </summary>
    public class Change
    {
        public long When { get; set; }

        public string FullPath { get; set; }

        public WatcherChangeTypes ChangeType { get; set; }
    }

    public class ProjectWatcher : IDisposable
    {
        /// <summary>
        /// Quiet period in milliseconds that must pass with no new event before a batch is
        /// delivered.
        /// </summary>
        private static int EVENT_DELAY = 50;

        private FileSystemWatcher watcher;
        private List<Change> events = new List<Change>();
        private object LOCK = new object();
        /// <summary>
        /// Non-null while a delay is pending, so only one delay chain runs at a time.
        /// </summary>
        private Task delayTask;
        /// <summary>
        /// Tick time of the newest event; it is compared with delayStarted to tell whether events
        /// arrived during the current delay.
        /// </summary>
        private long lastEventTime;
        private long delayStarted;

        /// <summary>
        /// Receives each batch on a thread-pool continuation while the lock is held.
        /// </summary>
        public EventHandler<IEnumerable<Change>> Changed;

        public ProjectWatcher(string directory)
        {
            watcher = new FileSystemWatcher(directory);
            watcher.Filter = "*.cs";
            watcher.IncludeSubdirectories = true;
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
            watcher.Created += OnChanged;
            watcher.Changed += OnChanged;
            watcher.Renamed += OnChanged;
            watcher.Deleted += OnChanged;
            // A buffer larger than the 8 KB default makes overflow less likely when many files
            // change at once.
            watcher.InternalBufferSize = 32 * 1024;
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// A path counts as generated when any segment is exactly obj, e.g. src/obj/Debug/A.cs is
        /// skipped but src/object/A.cs is not.
        /// </summary>
        public static bool IsGeneratedFile(string path)
        {
            return path.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries).Contains("obj");
        }

        private void OnChanged(object sender, FileSystemEventArgs args)
        {
            if (IsGeneratedFile(args.FullPath)) return;

            lock (LOCK)
            {
                var now = DateTime.Now.Ticks;
                events.Add(new Change
                {
                    FullPath = args.FullPath,
                    ChangeType = args.ChangeType,
                    When = now
                });
                lastEventTime = now;

                // Later events in a burst only update lastEventTime; the running chain picks them
                // up.
                if (delayTask == null)
                {
                    // Declared first so the lambda can reschedule itself by name.
                    Action<Task> action = null;
                    action = value =>
                    {
                        lock (LOCK)
                        {
                            // Equal means nothing arrived during this delay. Example: events at 0
                            // and 20 ms; the delay ending at 50 ms sees a newer time and waits
                            // again, and the one ending at 100 ms delivers.
                            if (delayStarted == lastEventTime)
                            {
                                // Dedupe builds its list before Clear, so handlers get a snapshot.
                                // The handler runs under the lock, so new events wait until it
                                // returns; a handler that throws still clears the batch.
                                try
                                {
                                    Changed?.Invoke(this, Dedupe(events));
                                }
                                finally
                                {
                                    events.Clear();
                                    delayTask = null;
                                }
                            }
                            else
                            {
                                delayStarted = lastEventTime;
                                delayTask = Task.Delay(EVENT_DELAY).ContinueWith(action);
                            }
                        }
                    };

                    delayStarted = lastEventTime;
                    delayTask = Task.Delay(EVENT_DELAY).ContinueWith(action);
                }
            }
        }

        /// <summary>
        /// Walks changes newest first, so result holds the newest change per path and each older
        /// change for that path is compared against it; the returned list stays in newest-first
        /// order.
        /// </summary>
        private IEnumerable<Change> Dedupe(IEnumerable<Change> events)
        {
            var result = new Dictionary<string, Change>();
            var list = new List<Change>();

            foreach (var change in events.OrderByDescending(e => e.When))
            {
                if (result.ContainsKey(change.FullPath))
                {
                    var last = result[change.FullPath];
                    // A newer Created after an older Deleted cancels both. The newer entry is
                    // removed and the older one is not added, so a still older event for that path
                    // starts a new entry.
                    if (last.ChangeType == WatcherChangeTypes.Created && change.ChangeType == WatcherChangeTypes.Deleted)
                    {
                        result.Remove(last.FullPath);
                        list.Remove(last);
                    }
                    else if ((last.ChangeType == WatcherChangeTypes.Deleted && change.ChangeType == WatcherChangeTypes.Created) ||
                        (last.ChangeType == WatcherChangeTypes.Created && change.ChangeType == WatcherChangeTypes.Changed) ||
                        (last.ChangeType == WatcherChangeTypes.Changed && change.ChangeType == WatcherChangeTypes.Created) ||
                        (change.ChangeType == WatcherChangeTypes.Deleted && File.Exists(change.FullPath)))
                    {
                        // skip delete if it exists
                        // skip update if file was created
                        continue;
                    }
                    else
                    {
                        // Other pairs, such as two Changed events, keep the older change too, so a
                        // path can appear more than once in the list.
                        list.Add(change);
                    }
                }
                else
                {
                    result.Add(change.FullPath, change);
                    list.Add(change);
                }
            }

            return list;
        }

        public void Dispose()
        {
            // Stops further events; a delay already pending can still deliver its batch.
            watcher.Dispose();
        }
    }
}

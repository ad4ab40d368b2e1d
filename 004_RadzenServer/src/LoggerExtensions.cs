/*
 * Times a synchronous or asynchronous action with a stopwatch and reports its name and elapsed
 * milliseconds through the logger's Info, then returns the action's result. A shared static depth
 * counter indents each report by one space for every enclosing measurement still running.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Radzen.Server
{
    public static class LoggerExtensions
    {
        /// <summary>
        /// Count of measurements currently open. Interlocked keeps concurrent changes consistent.
        /// </summary>
        private static int depth;

        static Stopwatch Start()
        {
            var sw = new Stopwatch();
            sw.Start();
            Interlocked.Increment(ref depth);
            return sw;
        }

        static void Stop(Stopwatch sw, string name, ILogger logger)
        {
            // Decrementing before formatting means a top-level measurement prints with no indent,
            // and one nested inside it prints with one space.
            Interlocked.Decrement(ref depth);
            sw.Stop();
            // A null logger is still timed and its depth restored; only the report is skipped.
            if (logger != null)
            {
                logger.Info($"{new string(' ', depth)}{name} took {sw.ElapsedMilliseconds}ms");
            }
        }

        public static async Task<T> MeasureAsync<T>(this ILogger logger, string name, Func<Task<T>> action)
        {
            var sw = Start();
            // An exception from the action skips Stop, so no time is logged and depth stays
            // incremented.
            var result = await action();
            Stop(sw, name, logger);
            return result;
        }

        public static T Measure<T>(this ILogger logger, string name, Func<T> action)
        {
            var sw = Start();
            var result = action();
            Stop(sw, name, logger);
            return result;
        }

        public static void Measure(this ILogger logger, string name, Action action)
        {
            var sw = Start();
            action();
            Stop(sw, name, logger);
        }

        public static async Task MeasureAsync(this ILogger logger, string name, Func<Task> action)
        {
            var sw = Start();
            await action();
            Stop(sw, name, logger);
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Sarah.ProcessingData
{
    /// <summary>
    /// Runs the comm servers of Sarah; keeps the server log and the queue of running jobs.
    /// </summary>
    public partial class ServerManager
    {
        private const int MaxLogLines = 1000;
        private static readonly List<string> logData = new List<string>();

        public JobQueue JobQueue { get; } = new JobQueue();

        /// <summary>
        /// Writes a line into the server log.
        /// </summary>
        public void LogAction(string message)
        {
            var line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + message;
            lock (logData)
            {
                // newest first: the log page shows the first lines
                logData.Insert(0, line);
                if (logData.Count > MaxLogLines)
                    logData.RemoveAt(logData.Count - 1);
            }
            Trace.WriteLine(line);
            WriteLogger(message);
            LogDataChanged?.Invoke(this, EventArgs.Empty);
        }

        public static List<string> GetLogData()
        {
            lock (logData)
                return new List<string>(logData);
        }
    }

    /// <summary>
    /// Jobs being run now, by guid.
    /// </summary>
    public class JobQueue
    {
        private readonly ConcurrentDictionary<string, DateTime> jobs = new ConcurrentDictionary<string, DateTime>();

        public IEnumerable<string> EnqueuedGuids => jobs.Keys;

        /// <summary>
        /// The job running longest (null when none runs).
        /// </summary>
        public object ActiveItem => jobs.OrderBy(j => j.Value).Select(j => j.Key).FirstOrDefault();

        /// <summary>
        /// The jobs besides ActiveItem.
        /// </summary>
        public int QueueLength => Math.Max(0, jobs.Count - 1);

        internal string Enqueue()
        {
            var guid = Guid.NewGuid().ToString();
            jobs[guid] = DateTime.Now;
            return guid;
        }

        internal void Dequeue(string guid)
        {
            jobs.TryRemove(guid, out _);
        }
    }
}

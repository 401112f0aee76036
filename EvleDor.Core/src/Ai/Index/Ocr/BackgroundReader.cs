using System;
using System.Collections.Generic;
using System.Threading;

namespace EvleDor.Core.Ai.Index.Ocr
{
    // Runs OCR of scan-only PDFs on ONE process-wide background worker, one file at a
    // time. Each job reports its outcome through its own `Done` callback.
    internal static class BackgroundReader
    {
        internal sealed class Job
        {
            public string Key = "";
            public string Path = "";
            public Action<OcrReader.Outcome> Done = _ => { };
        }

        static readonly object Gate = new object();
        static readonly Queue<Job> Queue = new Queue<Job>();
        static readonly HashSet<string> Keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static Thread _worker;
        static string _current = "";

        // Seam: production reads the file; tests substitute the OCR so the worker
        // lifecycle is exercised without an engine.
        internal static Func<string, OcrReader.Outcome> ReadFile
            = p => OcrReader.Read(p, null);

        // Queues a job unless one with the same `Key` is queued or running; starts the
        // worker when none is running. False when the job was not queued.
        internal static bool Enqueue(Job job)
        {
            // Returns false for null or pathless jobs without touching the key set.
            if (job == null || string.IsNullOrEmpty(job.Path)) return false;
            lock (Gate)
            {
                // Keys stay in the set until the job's callback has run, so a running file cannot
                // be queued twice.
                if (Keys.Contains(job.Key)) return false;
                Keys.Add(job.Key);
                Queue.Enqueue(job);
                // The worker clears _worker under the same lock when it finds the queue empty, so
                // a job is never stranded without a worker.
                if (_worker == null)
                {
                    _worker = new Thread(Run) { IsBackground = true, Name = "SOLRIVEL OCR",
                        Priority = ThreadPriority.BelowNormal };
                    _worker.Start();
                }
                return true;
            }
        }

        internal static int Pending
        {
            get
            {
                // Counts the job being run as well as the waiting ones, so zero means fully idle.
                lock (Gate) { return Queue.Count + (_current.Length > 0 ? 1 : 0); }
            }
        }

        internal static bool IsQueued(string key)
        {
            lock (Gate) { return Keys.Contains(key); }
        }

        static void Run()
        {
            for (;;)
            {
                Job job;
                lock (Gate)
                {
                    // Exit and the null reset happen under the lock together, so a concurrent
                    // Enqueue either sees a live worker or starts a new one.
                    if (Queue.Count == 0) { _worker = null; _current = ""; return; }
                    job = Queue.Dequeue();
                    _current = job.Key;
                }
                OcrReader.Outcome o;
                // A null or throwing reader becomes an "unreadable" outcome, so every job calls
                // Done exactly once.
                try { o = ReadFile(job.Path) ?? new OcrReader.Outcome { State = "unreadable" }; }
                catch (Exception) { o = new OcrReader.Outcome { State = "unreadable" }; }
                try { job.Done(o); } catch (Exception) { }  // a failing callback is ignored
                // The key is released only after Done, so IsQueued stays true until the outcome is
                // delivered.
                lock (Gate) { Keys.Remove(job.Key); _current = ""; }
            }
        }

        // Polls until nothing is queued or running, or the timeout passes.
        internal static bool WaitIdle(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                // Pending takes the lock on each poll, so every check sees a consistent count.
                if (Pending == 0) return true;
                Thread.Sleep(20);
            }
            return Pending == 0;
        }
    }
}

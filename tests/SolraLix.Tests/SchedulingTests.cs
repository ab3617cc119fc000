using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Tools;
using Xunit;

namespace SolraLix.Tests
{
    public class SchedulingTests
    {
        /// <summary>Records the start and end of every run, and how many runs overlapped at most.</summary>
        class Job : TimeSchedulerElement
        {
            public readonly ConcurrentQueue<DateTime[]> Runs = new ConcurrentQueue<DateTime[]>();
            /// <summary>
            /// Busy counts the runs in progress. A MostBusy above 1 means two runs overlapped.
            /// </summary>
            public int Busy, MostBusy, SleepMs;

            public Job() { }
            public Job(string name) : base(name) { }

            public override void run()
            {
                var start = DateTime.Now;
                var busy = Interlocked.Increment(ref Busy);
                // The lock makes the read and update of MostBusy one step across concurrent runs.
                lock (Runs) MostBusy = Math.Max(MostBusy, busy);
                Thread.Sleep(SleepMs);
                Interlocked.Decrement(ref Busy);
                Runs.Enqueue(new[] { start, DateTime.Now });
            }

            /// <summary>
            /// Stops until no run follows: a fixed-delay or timed run re-arms its timer after a
            /// stop made while it ran.
            /// </summary>
            public void StopQuietly(Action stop)
            {
                int n;
                // Stopping repeats until the run count holds still for 200 ms and nothing is busy.
                do { n = Runs.Count; stop(); Thread.Sleep(200); } while (n != Runs.Count || Busy > 0);
            }
        }

        static void Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // After 20 seconds the test fails instead of hanging.
                Assert.True(clock.ElapsedMilliseconds < 20000, "timed out");
                Thread.Sleep(5);
            }
        }

        [Fact]
        public void TimeScheduler_FixedRateSkipsTicksWhileTheLastRunIsBusy()
        {
            // Two 10 ms timers on one reference key: a tick that comes while a run is busy is skipped.
            var job = new Job { SleepMs = 40 };
            using (var a = new TimeScheduler(job, 10))
            using (var b = new TimeScheduler(job, 10))
            {
                // Both timers share one reference key. A tick from either is skipped while the
                // other's run is busy, so MostBusy stays 1.
                a.setUseReference("shared-reference");
                b.setUseReference("shared-reference");
                a.start();
                b.start();
                Until(() => job.Runs.Count >= 4);
                a.stop();
                b.stop();
                // The reference cannot be changed once the timer has started, not even after it is
                // stopped.
                Assert.Throws<InvalidOperationException>(() => a.setUseReference("other"));
                Until(() => job.Busy == 0);
            }
            Assert.Equal(1, job.MostBusy);
        }

        [Fact]
        public void TimeScheduler_FixedDelayWaitsTheIntervalAfterEachRun()
        {
            var job = new Job { SleepMs = 20 };
            var timer = new TimeScheduler(job, 60, 1, TimeSchedulerMode.FIXED_DELAY);
            timer.start();
            Until(() => job.Runs.Count >= 3);
            job.StopQuietly(timer.stop);
            var runs = job.Runs.ToArray();
            for (int i = 1; i < runs.Length; i++)
                Assert.InRange((runs[i][0] - runs[i - 1][1]).TotalMilliseconds, 50, 60000);
        }

        // A time already past when the timer starts is moved on by a day: timed tests leave a second.
        [Fact]
        public void TimeSchedulerElement_RunAtRunsOnceAtThatTime()
        {
            var job = new Job();
            // A null time schedules nothing, so exactly one run follows.
            job.RunAt(null);
            var at = DateTime.Now.AddSeconds(1);
            job.RunAt(at);
            Until(() => job.Runs.Count > 0);
            Thread.Sleep(200);
            Assert.Single(job.Runs);
            // 10 ms of slack allows for clock resolution.
            Assert.True(job.Runs.Single()[0] >= at.AddMilliseconds(-10));
            Assert.False(job.IsRunning());
        }

        [Fact]
        public void TimeSchedulerElement_RunAtFarAheadReplacesTheEarlierTime()
        {
            var job = new Job();
            // With no run started, WaitForExit(0) is false, and it stays false after Dispose.
            Assert.False(job.WaitForExit(0));
            job.RunAt(DateTime.Now.AddSeconds(1));
            // 30 days hold more milliseconds than an int; this time replaces the one before.
            job.RunAt(DateTime.Now.AddDays(30));
            Thread.Sleep(1500);
            Assert.Empty(job.Runs);
            job.Dispose();
            Assert.False(job.WaitForExit(0));
        }

        [Theory]
        [InlineData("FIXED_RATE")]
        [InlineData("FIXED_DELAY")]
        [InlineData("AT_SPECIFIC_TIME")]
        public void TimeSchedulerElement_RunsFromPrefixedSettings(string mode)
        {
            // Settings are read as name plus "_" plus key. PT0.01S is 10 ms and PT0.03S is 30 ms.
            // The time uses the round-trip "o" format.
            var values = new Dictionary<string, string>
            {
                { "ScheduledJob_Mode", mode }, { "ScheduledJob_Delay", "PT0.01S" }, { "ScheduledJob_Interval", "PT0.03S" },
                { "ScheduledJob_ScheduledTime", DateTime.Now.AddSeconds(1).ToString("o") }
            };
            AppConfig.setUseMyIni();
            foreach (var kv in values) AppConfig.AddOrUpdate(kv.Key, kv.Value);
            Job job;
            try { job = new Job("ScheduledJob"); }
            finally { foreach (var key in values.Keys) AppConfig.remoteKVP(key); }
            job.doStart();
            Until(() => job.Runs.Count >= 3);
            job.StopQuietly(() => Assert.False(job.WaitForExit(5000)));
            Assert.Equal(1, job.MostBusy);
        }

        class Worker : AWorkerThread
        {
            public int Runs;
            public Worker() : base("test") { }
            protected override void run() { Interlocked.Increment(ref Runs); Thread.Sleep(5); }
        }

        [Fact]
        public void AWorkerThread_RunsUntilStopped()
        {
            var worker = new Worker();
            worker.Start();
            try { Until(() => worker.Runs >= 3); }
            finally { worker.Stop(); }
            var runs = worker.Runs;
            // No run may start in the 30 ms after Stop.
            Thread.Sleep(30);
            Assert.Equal(runs, worker.Runs);
        }

        class QueueWorker : AQueueWorkerThread<string>
        {
            public readonly List<string> Got = new List<string>();
            public QueueWorker(BlockingCollection<string> items) : base(items, 20) { }
            protected override void addAndGet(string item) { lock (Got) Got.Add(item); }
        }

        [Fact]
        public void AQueueWorkerThread_TakesItemsInOrderUntilTheQueueIsEmpty()
        {
            var worker = new QueueWorker(new BlockingCollection<string> { "a", "b", "c" });
            Assert.False(worker.IsFinished());
            worker.Start();
            try { Until(worker.IsFinished); }
            finally { worker.Stop(); }
            // After the three items, addAndGet also receives a null once the queue is empty.
            Assert.Equal(new[] { "a", "b", "c", null }, worker.Got.Take(4));
        }
    }
}

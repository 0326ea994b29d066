/*
 * Tests for the task platform's queues, task kinds, timers and logger filter. Each test creates
 * named queues from TaskManager.Default or BlockingTaskManager.Default and builds tasks on them.
 * It then blocks with EnqueueAndWait or a wait handle that has a timeout, and asserts run order,
 * completion, exception flow and which queue a callback ran on, read through
 * BaseTaskQueue.Current. The logger test changes global Logger and NLog state and resets both in a
 * finally block.
 */
namespace Tests.TorlerenPlatform
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;
    using Torleren.Platform.Logging;
    using Torleren.Platform.Tasks;
    using Xunit;

    public class TaskTests
    {
        /// <summary>
        /// Upper bound for waits that are expected to succeed, so a hang fails the test after ten
        /// seconds instead of blocking forever.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Returns an unsignalled event that is set when the task's Completed callback fires; the
        /// callback is registered with a null queue.
        /// </summary>
        private static ManualResetEvent WhenCompleted(ITask task)
        {
            var done = new ManualResetEvent(false);
            task.Completed.Register(null, t => done.Set());
            return done;
        }

        [Fact]
        public void TasksOnOneQueueRunOneAtATimeInOrder()
        {
            var queue = TaskManager.Default.CreateQueue("order");
            var order = new List<int>();
            int running = 0, overlaps = 0;
            ITask last = null;
            // Tasks 0 to 48 are only enqueued, and task 49 uses EnqueueAndWait below; because the
            // queue keeps order, all earlier tasks have run when that call returns.
            for (int i = 0; i < 50; i++)
            {
                // Copies the loop variable so each lambda keeps its own value.
                int n = i;
                last = new Task(queue, t =>
                {
                    // running counts bodies in progress, so a value above 1 means two tasks
                    // overlapped.
                    if (Interlocked.Increment(ref running) > 1) overlaps++;
                    // Sleeps 0, 1 or 2 ms (n = 4 gives 1 ms), so parallel runs would finish out of
                    // order and show up in the list.
                    Thread.Sleep(n % 3);
                    order.Add(n);
                    Interlocked.Decrement(ref running);
                });
                if (n < 49) last.Enqueue();
            }

            last.EnqueueAndWait();
            Assert.Equal(0, overlaps);
            Assert.Equal(50, order.Count);
            for (int i = 0; i < 50; i++) Assert.Equal(i, order[i]);
        }

        [Fact]
        public void IterativeTaskResumesOnItsQueueAfterEachYieldedTaskAndCompletesAtItsEnd()
        {
            var own = BlockingTaskManager.Default.CreateQueue("iterative");
            var other = BlockingTaskManager.Default.CreateQueue("other");
            var log = new List<string>();
            IEnumerator<ITask> Steps(ITask<int> parent)
            {
                // first is never enqueued here; the log entry "after first True" shows that
                // yielding it got it run and completed.
                var first = new Task<int>(other, t => { Thread.Sleep(50); t.Prop1 = 5; });
                yield return first;
                // Records whether the yielded task had completed and whether the iterator resumed
                // on its own queue; the test expects both to be true.
                log.Add("after first " + first.IsCompleted + " " + (BaseTaskQueue.Current == own));
                var second = new Task<int>(other, t => t.Prop1 = 7);
                // second is enqueued before it is yielded, so yielding an already queued task must
                // also work.
                second.Enqueue();
                yield return second;
                // 5 + 7 = 12, which is checked on the iterative task.
                parent.Prop1 = first.Prop1 + second.Prop1;
                log.Add("end");
            }

            var iterative = new IterativeTask<int>(own, t => Steps(t));
            iterative.EnqueueAndWait();
            Assert.Equal(new[] { "after first True True", "end" }, log);
            Assert.Equal(12, iterative.Prop1);
            Assert.Null(iterative.Exception);
        }

        [Fact]
        public void ExceptionReachesTheTaskAndTheIterativeTaskAboveIt()
        {
            var queue = TaskManager.Default.CreateQueue("errors");
            var failing = new Task(queue, t => throw new InvalidOperationException("bad"));
            IEnumerator<ITask> Steps()
            {
                yield return failing;
                // If the iterator were resumed after the failure, this different exception would
                // be recorded and Assert.Same would fail.
                throw new InvalidOperationException("resumed after a failed task");
            }

            var iterative = new IterativeTask(queue, t => Steps());
            iterative.EnqueueAndWait();
            Assert.IsType<InvalidOperationException>(failing.Exception);
            Assert.True(failing.IsCompleted);
            Assert.Same(failing.Exception, iterative.Exception);
            Assert.True(iterative.IsCompleted);
        }

        [Fact]
        public void CompletionCallbackRunsOnTheQueueItWasRegisteredWith()
        {
            var work = TaskManager.Default.CreateQueue("work");
            var callbacks = TaskManager.Default.CreateQueue("callbacks");
            var seen = new List<ITaskQueue>();
            // Counts down from two, one for each registration.
            var done = new CountdownEvent(2);
            var task = new Task(work, t => { });
            task.Completed.Register(callbacks, t => { seen.Add(BaseTaskQueue.Current); done.Signal(); });
            task.EnqueueAndWait();
            // Registered after completion, it still runs.
            task.Completed.Register(callbacks, t => { seen.Add(BaseTaskQueue.Current); done.Signal(); });
            // Callbacks run on the callbacks queue after EnqueueAndWait returns, so the test waits
            // on the countdown before reading seen.
            Assert.True(done.Wait(Wait));
            Assert.Equal(new[] { callbacks, callbacks }, seen);
        }

        /// <summary>
        /// ExecuteTask does nothing, and CompleteManually is set, so finishing execution leaves the
        /// task incomplete until Complete is called.
        /// </summary>
        private class Manual : BaseManualCompletionTask
        {
            public Manual(ITaskQueue queue) : base(queue)
            {
                CompleteManually = true;
            }

            protected override void ExecuteTask()
            {
            }
        }

        [Fact]
        public void ManualCompletionTaskCompletesOnlyOnComplete()
        {
            var queue = TaskManager.Default.CreateQueue("manual");
            var task = new Manual(queue);
            var done = WhenCompleted(task);
            task.Enqueue();
            // A 200 ms window with no completion shows that execution alone did not complete the
            // task.
            Assert.False(done.WaitOne(200));
            Assert.True(task.IsExecuted);
            Assert.False(task.IsCompleted);
            task.Complete();
            Assert.True(done.WaitOne(Wait));
        }

        [Fact]
        public void ForkJoinTaskCompletesOnceAllItsSubtasksHaveCompleted()
        {
            var queue = TaskManager.Default.CreateQueue("fork");
            var workers = new[] { TaskManager.Default.CreateQueue("w1"), TaskManager.Default.CreateQueue("w2") };
            int finished = 0, reported = 0;
            IEnumerator<ITask> Fork()
            {
                // Yields one unqueued task per worker queue, each sleeping 100 ms, so with two
                // workers both counters must reach 2.
                foreach (var worker in workers)
                    yield return new Task(worker, t => { Thread.Sleep(100); Interlocked.Increment(ref finished); });
            }

            var fork = new ForkJoinTask(queue, t => Fork());
            fork.SubTaskCompleted.Register(queue, t => reported++);
            fork.EnqueueAndWait();
            Assert.Equal(2, finished);
            Assert.Equal(2, reported);
        }

        [Fact]
        public void TimerTaskRunsOnItsQueueAfterTheDueTimeAndEachPeriod()
        {
            var queue = TaskManager.Default.CreateQueue("timer");
            var ticks = new CountdownEvent(3);
            var queues = new List<ITaskQueue>();
            // Created with only a queue and callback, the timer does not tick during the first 100
            // ms wait; it starts ticking only once Change sets a due time of 10 and a period of
            // 20.
            using (var timer = new TimerTask(queue, t => { queues.Add(BaseTaskQueue.Current); if (ticks.CurrentCount > 0) ticks.Signal(); }))
            {
                Assert.False(ticks.Wait(100));
                timer.Change(10, 20);
                Assert.True(ticks.Wait(Wait));
                timer.Stop();
            }

            // Every recorded tick must have run on the timer's own queue.
            Assert.All(queues, q => Assert.Same(queue, q));
        }

        [Fact]
        public void ATimerTaskGivenItsDueTimeAndPeriodRunsFromTheStart()
        {
            var ticks = new CountdownEvent(2);
            // Passing due time 0 and period 20 to the constructor starts ticking without a call to
            // Change.
            using (new TimerTask(0, 20, TaskManager.Default.CreateQueue("timer"), t => { if (ticks.CurrentCount > 0) ticks.Signal(); }))
            {
                Assert.True(ticks.Wait(Wait));
            }
        }

        [Fact]
        public void LoggerFiltersByPriorityStartedSeverityAndCategory()
        {
            // Stops the logger first, so nothing is logged in the stopped state, even an Error at
            // priority 0.
            Logger.Stop();
            Assert.False(Logger.ShouldLog(0, TraceEventType.Error, "Data"));
            try
            {
                // With Priority 20, priority 20 passes and 30 is refused even for Error.
                Logger.Start(new LogOptions { Priority = 20 });
                Assert.True(Logger.ShouldLog(20, TraceEventType.Verbose, "Data"));
                Assert.False(Logger.ShouldLog(30, TraceEventType.Error, "Data"));
                // Include mode with the Error|Critical mask lets Error through and refuses
                // Warning.
                Logger.SetLogOptions(new LogOptions { SeverityFilterMode = FilterMode.Include, SeverityFilter = (int)(TraceEventType.Error | TraceEventType.Critical) });
                Assert.True(Logger.ShouldLog(0, TraceEventType.Error, "Data"));
                Assert.False(Logger.ShouldLog(0, TraceEventType.Warning, "Data"));
                // A category listed in CategoryFilters is refused while other categories still
                // pass.
                Logger.SetLogOptions(new LogOptions { CategoryFilters = new List<string> { "Noisy" } });
                Assert.False(Logger.ShouldLog(0, TraceEventType.Error, "Noisy"));
                Assert.True(Logger.ShouldLog(0, TraceEventType.Error, "Data"));
                Logger.SetLogOptions(new LogOptions { Enabled = false });
                Assert.False(Logger.ShouldLog(0, TraceEventType.Error, "Data"));
            }
            finally
            {
                // Resets the global logger and clears the NLog configuration so other tests do not
                // see these options.
                Logger.Stop();
                NLog.LogManager.Configuration = null;
            }
        }
    }
}

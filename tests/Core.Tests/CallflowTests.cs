using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.Concurrency;
using Lantedor.Concurrency.Tasks;
using Lantedor.Threading;
using Lantedor.Threading.ActiveObject;
using Xunit;

namespace Core.Tests
{
    public class CallflowTests
    {
        private static IEnumerator<IContinuation> AddAfterSleep(int a, int b, List<string> steps)
        {
            steps.Add("start");
            yield return Callflow.Sleep(20);
            steps.Add("woken");
            yield return new CallFlowReturn(a + b);
        }

        private static IEnumerator<IContinuation> SleepLong()
        {
            yield return Callflow.Sleep(5000);
            yield return new CallFlowReturn(1);
        }

        private static IEnumerator<IContinuation> Failing()
        {
            yield return Callflow.Sleep(1);
            throw new InvalidOperationException("boom");
        }

        private static IEnumerator<IContinuation> ReturnsInnerOutcome()
        {
            var inner = new CallFlowContinuation(Failing());
            yield return inner;
            yield return inner.CallflowReturn;
        }

        [Fact]
        public void CallflowRunsToCompletionWithItsResult()
        {
            var steps = new List<string>();

            var result = AddAfterSleep(2, 3, steps).Execute();

            Assert.Equal(5, result);
            Assert.Equal(new[] { "start", "woken" }, steps);
        }

        [Fact]
        public void ExceptionOfCallflowReachesEndExecute()
        {
            var asyncResult = Failing().BeginExecute(null, null);

            var ex = Assert.Throws<InvalidOperationException>(() => asyncResult.EndExecute());
            Assert.Equal("boom", ex.Message);
        }

        [Fact]
        public void FailureOfInnerCallflowReachesItsCallflowReturn()
        {
            var ex = Record.Exception(() => ReturnsInnerOutcome().Execute());
            Assert.IsType<InvalidOperationException>(ex);
        }

        [Fact]
        public void RangedPushAfterDisposeDisposesOnlyItsRange()
        {
            var batcher = new Batcher2<MemoryStream>(batch => { }) { DisposeIgnoredItems = true };
            batcher.Dispose();
            var items = new[] { new MemoryStream(), new MemoryStream() };

            batcher.Push(items, 1, 1);

            Assert.True(items[0].CanRead);
            Assert.False(items[1].CanRead);
        }

        [Fact]
        public void ClearingQueueReleasesEmptyQueueWaiter()
        {
            var queue = new CallflowQueue<int>();
            queue.Enqueue(1);
            var waiter = queue.WaitForEmptyQueue().BeginExecuteNow(null);

            queue.ClearAndCancelWaitingContinuations();

            Assert.True(waiter.AsyncWaitHandle.WaitOne(2000));
        }

        [Fact]
        public void BoundedBatcherTakesFullCapacityAfterDelayedFullBatchRead()
        {
            var batcher = new AsyncBatcher<int>(4) { ReadDelay = TimeSpan.FromSeconds(5) };
            batcher.WriteAsync(1).Wait();
            var read = batcher.ReadAsync(new int[4], 0, 4);

            Assert.True(batcher.WriteAsync(new[] { 2, 3, 4 }).Wait(2000));
            Assert.True(read.Wait(2000));
            Assert.Equal(4, read.Result);
            Assert.True(batcher.WriteAsync(new[] { 5, 6, 7, 8 }).Wait(2000));
        }

        [Fact]
        public void CallflowTimesOut()
        {
            var ex = Record.Exception(() => SleepLong().Execute(50));
            Assert.IsType<TimeoutException>(ex);
        }

        [Fact]
        public void QueueAndWaitReturnsWhenTheQueueIsDisposedBeforeItsFunctionRuns()
        {
            var busy = new ManualResetEvent(false);
            var queue = new ThreadedFuncQueue("busy");
            ThreadedFuncQueue.Queue(queue, () => busy.WaitOne());
            var waiter = Task.Run(() => ThreadedFuncQueue.QueueAndWait(queue, () => { }));
            Thread.Sleep(200);
            var disposer = Task.Run(() => queue.Dispose());
            Thread.Sleep(200);
            busy.Set();

            Assert.True(disposer.Wait(5000));
            Assert.True(waiter.Wait(5000));
        }

        [Fact]
        public void ActiveObjectEndReturnsAfterItsTimeoutWhileTheWorkerIsBusy()
        {
            var busy = new ManualResetEvent(false);
            var activeObject = new ActiveObject();
            activeObject.Begin("busy");
            activeObject.Push(new Action(() => busy.WaitOne()));
            try
            {
                Assert.True(Task.Run(() => activeObject.End(100)).Wait(5000));
            }
            finally
            {
                busy.Set();
            }
        }

        [Fact]
        public void ActiveObjectPushAndBlockHandsTheDelegatesExceptionToTheCaller()
        {
            var activeObject = new ActiveObject();
            activeObject.Begin("failing");
            try
            {
                var ex = Record.Exception(() => activeObject.PushAndBlock(new Func<object>(() => throw new InvalidOperationException("boom"))));
                Assert.IsType<InvalidOperationException>(ex?.InnerException);
            }
            finally
            {
                activeObject.End(1000);
            }
        }

        [Fact]
        public void ActiveObjectRunsACallQueuedBehindEndBeforeItsThreadStops()
        {
            var activeObject = new ActiveObject();
            var busy = new ManualResetEvent(false);
            activeObject.Begin("ending");
            activeObject.Push(new Action(() => busy.WaitOne()));
            activeObject.End(100);
            var caller = Task.Run(() => activeObject.PushAndBlock(new Func<int>(() => 42)));
            Thread.Sleep(200);
            busy.Set();

            Assert.True(caller.Wait(5000));
            Assert.Equal(42, caller.Result);
        }
    }
}

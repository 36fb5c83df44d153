/*
 * Checks that disposing a started queued consumer, with no Stop call, still passes every queued
 * item to Consume in enqueue order.
 */
using System.Collections.Generic;
using System.Threading;
using Dalnovik.Threading;
using Xunit;

namespace Dalnovik.Tests.Core
{
    public class QueuedConsumerTests
    {
        private sealed class RecordingConsumer : QueuedConsumer<int>
        {
            public readonly List<int> Consumed = new List<int>();

            protected override void Consume(int item)
            {
                // The delay keeps items waiting in the queue when Dispose is called.
                Thread.Sleep(50);
                // Consume and the final assertion lock the same list, so the assertion never reads
                // it during an Add.
                lock (Consumed)
                    Consumed.Add(item);
            }
        }

        [Fact]
        public void DisposeWithoutStopHandsEveryQueuedItemToConsumeInOrder()
        {
            var consumer = new RecordingConsumer();
            consumer.Start();
            for (int item = 1; item <= 3; item++)
                consumer.Enqueue(item);

            consumer.Dispose();

            lock (consumer.Consumed)
                Assert.Equal(new[] { 1, 2, 3 }, consumer.Consumed);
        }
    }
}

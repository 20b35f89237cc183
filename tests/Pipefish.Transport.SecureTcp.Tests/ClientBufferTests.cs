using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Pipefish.Core;
using Pipefish.Transport.SecureTcp.MessageExchange.Server;
using Xunit;

namespace Pipefish.Transport.SecureTcp.Tests
{
    public class ClientBufferTests
    {
        private readonly InMemoryMessageStore store = new InMemoryMessageStore();
        private readonly ClientBuffer buffer;

        public ClientBufferTests()
        {
            buffer = new ClientBuffer("A", store);
        }

        private Message[] Queue(int count)
        {
            var messages = Enumerable.Range(0, count).Select(i => TwoSpaces.CreateNote("B", "A", "message " + i)).ToArray();
            foreach (var message in messages)
                buffer.Accept(message);
            return messages;
        }

        [Fact]
        public void UnreleasedBatchIsHandedOutAgainUntilReleased()
        {
            var messages = Queue(3);

            // Without a release, the same two messages come back again and all three still count
            // as buffered.
            var first = buffer.Dequeue(2, null);
            Assert.Equal(messages.Take(2), first);
            Assert.Equal(first, buffer.Dequeue(2, null));
            Assert.Equal(3, buffer.BufferedMessageCount);

            buffer.ReleaseLastBatch(first);
            // After the release, the next Dequeue moves on to the third message.
            Assert.Equal(messages.Skip(2), buffer.Dequeue(2, null));
            // The third message is now the unreleased batch, so it is still counted.
            Assert.Equal(1, buffer.BufferedMessageCount);
        }

        [Fact]
        public void DequeueWaitsForMoreMessagesUntilTheMaximumIsReady()
        {
            var messages = Queue(1);
            var late = TwoSpaces.CreateNote("B", "A", "late");
            new Thread(() =>
            {
                Thread.Sleep(100);
                buffer.Accept(late);
            }).Start();

            var watch = Stopwatch.StartNew();
            // Dequeue returns as soon as the second message makes the maximum of 2, not at the
            // 30-second limit. The 20-second check shows the wait was cut short.
            Assert.Equal(new[] { messages[0], late }, buffer.Dequeue(2, TimeSpan.FromSeconds(30)));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
        }

        [Fact]
        public void UntrackedExpiredMessageIsDroppedWithoutReplyAndCountedUntilRelease()
        {
            var expired = TwoSpaces.CreateNote("B", "A", "expired");
            // Already a second past expiry when CheckExpiry runs.
            expired.SetExpiresAt(DateTime.UtcNow.AddSeconds(-1));
            buffer.Accept(expired);
            var fresh = TwoSpaces.CreateNote("B", "A", "fresh");
            fresh.SetExpiresAt(DateTime.UtcNow.AddHours(1));
            buffer.Accept(fresh);

            buffer.CheckExpiry();

            Assert.Equal(1, buffer.CountExpiredSinceLastSuccessfulConnection);
            // The message is untracked, so no failure reply reaches the store.
            Assert.Empty(store.GetMessages("B"));
            var batch = buffer.Dequeue(10, null);
            Assert.Equal(new[] { fresh }, batch);
            buffer.ReleaseLastBatch(batch);
            Assert.Equal(0, buffer.CountExpiredSinceLastSuccessfulConnection);
        }
    }
}

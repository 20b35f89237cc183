/*
 * Integration tests for message exchange between two in-memory stores joined by TwoSpaces, where
 * store A's client distributor polls store B's server distributor over a secure TCP server. Each
 * test builds a fresh TwoSpaces and stores messages. It then uses TestHost.WaitUntil until the
 * worker threads reach the expected state, and inspects the stores and the ConnectionStatus of
 * each side. Covered are two-way delivery with an eager transfer receipt, refusal for an unknown
 * endpoint or thumbprint, status descriptions and polling sequence tuning. Also covered are expiry
 * of tracked messages on either side, revocation of queued messages, and behaviour after mappings
 * are removed or the pair is disposed.
 */
using System;
using System.Linq;
using System.Threading;
using Pipefish.Core;
using Pipefish.Messages.Delivery;
using Pipefish.Transport.SecureTcp.MessageExchange;
using Xunit;

namespace Pipefish.Transport.SecureTcp.Tests
{
    public class MessageExchangeTests
    {
        /// <summary>
        /// A single 200 ms interval makes the client poll often, so the waits below finish quickly.
        /// </summary>
        private static readonly TimeSpan[] FastPolling = { TimeSpan.FromMilliseconds(200) };

        [Fact]
        public void MessagesAreExchangedBothWaysWithEagerReceipts()
        {
            using (var spaces = new TwoSpaces(FastPolling))
            {
                // Only this message asks for an eager receipt; the 14 others do not, so exactly
                // one receipt is expected back in A.
                var eager = TwoSpaces.CreateNote("A", "B", "eager");
                eager.SetSupportsEagerTransferReceipt(true);
                spaces.StoreA.Store(eager);
                for (var i = 0; i < 14; i++)
                    spaces.StoreA.Store(TwoSpaces.CreateNote("A", "B", "to B " + i));
                spaces.StoreB.Store(TwoSpaces.CreateNote("B", "A", "to A"));

                // B should hold the 14 plain notes plus the eager one (15); A should hold the note
                // "to A" plus the EagerTransferReceipt (2).
                TestHost.WaitUntil(() => spaces.StoreB.GetMessages("B").Count == 15 && spaces.StoreA.GetMessages("A").Count == 2);

                // Both sides are sorted by text because the order of arrival is not part of the
                // contract being tested.
                Assert.Equal(Enumerable.Range(0, 14).Select(i => "to B " + i).Concat(new[] { "eager" }).OrderBy(t => t),
                    spaces.StoreB.GetMessages("B").Select(m => ((Note)m.Body).Text).OrderBy(t => t));
                var received = spaces.StoreA.GetMessages("A");
                Assert.Contains(received, m => m.Body is Note && ((Note)m.Body).Text == "to A");
                // Single fails if no receipt or more than one receipt arrived.
                var receipt = received.Select(m => m.Body).OfType<EagerTransferReceipt>().Single();
                Assert.Equal(eager.Id, receipt.TransferredMessageId);
            }
        }

        [Fact]
        public void ExchangeForSpaceWithoutEndpointIsRefusedAndMessagesStayQueued()
        {
            using (var spaces = new TwoSpaces(FastPolling))
            {
                // With A's endpoint removed on B, the server refuses the exchange: the client
                // records BadRequest, keeps the one message buffered, and B receives nothing.
                spaces.ServerB.RemoveEndpoint("A");
                spaces.StoreA.Store(TwoSpaces.CreateNote("A", "B", "refused"));

                TestHost.WaitUntil(() => spaces.ClientStatus().LastFailedConnectionAttempt != null);

                var status = spaces.ClientStatus();
                Assert.StartsWith("The last attempt to exchange messages failed.", status.Description);
                Assert.Contains("BadRequest", status.LastError.Message);
                Assert.Equal(1, status.BufferedMessageCount);
                Assert.Empty(spaces.StoreB.GetMessages("B"));
            }
        }

        [Fact]
        public void ClientWithUnexpectedThumbprintIsUnauthorized()
        {
            // B expects the stranger's thumbprint from A, but the client presents
            // ClientCertificate. The server records a failure naming the expected thumbprint, and
            // the client sees Unauthorized while still buffering the message.
            using (var spaces = new TwoSpaces(FastPolling, TestHost.StrangerCertificate.Thumbprint))
            {
                spaces.StoreA.Store(TwoSpaces.CreateNote("A", "B", "refused"));

                TestHost.WaitUntil(() => spaces.ServerStatus().LastFailedConnectionAttempt != null);

                var serverStatus = spaces.ServerStatus();
                Assert.StartsWith("The last attempt to exchange messages from", serverStatus.Description);
                Assert.Contains("the expected thumbprint was " + TestHost.StrangerCertificate.Thumbprint, serverStatus.LastError.Message);
                // The client records its error independently of the server's status, so it needs
                // its own wait.
                TestHost.WaitUntil(() => spaces.ClientStatus().LastError != null);
                Assert.Contains("Unauthorized", spaces.ClientStatus().LastError.Message);
                Assert.Equal(1, spaces.ClientStatus().BufferedMessageCount);
            }
        }

        [Fact]
        public void ConnectionStatusIsReportedBeforeAndAfterAnExchange()
        {
            // The first 500 ms interval leaves time to read the "not yet" descriptions before any
            // poll. The 5-minute second interval fixes the wording read after the exchange, which
            // states the next poll is due in 5 minutes.
            using (var spaces = new TwoSpaces(new[] { TimeSpan.FromMilliseconds(500), TimeSpan.FromMinutes(5) }))
            {
                Assert.StartsWith("The connection hasn't attempted to exchange messages yet.", spaces.ClientStatus().Description);
                Assert.Equal("No activity has occurred on the connection yet.", spaces.ServerStatus().Description);

                TestHost.WaitUntil(() => spaces.ServerStatus().LastSuccessfulConnectionAttempt != null);
                TestHost.WaitUntil(() => spaces.ClientStatus().LastSuccessfulConnectionAttempt != null);

                Assert.Equal("The connection is functioning normally. The next scheduled poll is due in 5 minutes.", spaces.ClientStatus().Description);
                Assert.StartsWith("The connection is functioning normally. The client last exchanged messages from", spaces.ServerStatus().Description);
                Assert.Null(spaces.ClientStatus().LastFailedConnectionAttempt);

                // "C" is mapped on neither side, so both lookups return false.
                ConnectionStatus unknown;
                Assert.False(spaces.ClientA.TryGetConnectionStatus("C", out unknown));
                Assert.False(spaces.ServerB.TryGetConnectionStatus("C", out unknown));
            }
        }

        [Fact]
        public void PollingSequenceIsTunedAndAnIdleConnectionSendsAtOnce()
        {
            using (var spaces = new TwoSpaces(FastPolling))
            {
                var sequence = new[] { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2) };
                // The sequence reads back as set, and an empty sequence is rejected with
                // ArgumentException.
                spaces.Connection.SetPollingSequence(sequence);
                Assert.Equal(sequence, spaces.Connection.GetPollingSequence());
                Assert.Throws<ArgumentException>(() => spaces.Connection.SetPollingSequence(new TimeSpan[0]));

                // An infinite interval idles the connection: after 500 ms no exchange has reached
                // the server. A newly stored message must still arrive within 2 seconds.
                spaces.Connection.SetPollingSequence(new[] { Timeout.InfiniteTimeSpan });
                Thread.Sleep(500);
                Assert.Null(spaces.ServerStatus().LastSuccessfulConnectionAttempt);
                Assert.EndsWith("The connection is idle and won't poll until an outgoing message is sent.", spaces.ClientStatus().Description);

                spaces.StoreA.Store(TwoSpaces.CreateNote("A", "B", "wake up"));
                TestHost.WaitUntil(() => spaces.StoreB.GetMessages("B").Count == 1, 2);
            }
        }

        [Fact]
        public void TrackedMessageThatExpiresOnTheClientGetsADeliveryFailureReply()
        {
            // serve: false starts no server, so the client cannot deliver and the tracked message
            // stays buffered until it expires.
            using (var spaces = new TwoSpaces(FastPolling, serve: false))
            {
                var tracked = TwoSpaces.CreateNote("A", "B", "too late");
                tracked.SetIsTracked(true);
                // Expires 300 ms from now; after that the client sends a DeliveryFailureEvent back
                // to A, counts one expiry and buffers nothing.
                tracked.SetExpiresAt(DateTime.UtcNow.AddMilliseconds(300));
                spaces.StoreA.Store(tracked);

                // A receives nothing else in this test, so one message there means the failure
                // reply arrived.
                TestHost.WaitUntil(() => spaces.StoreA.GetMessages("A").Count == 1);

                var failure = (DeliveryFailureEvent)spaces.StoreA.GetMessages("A").Single().Body;
                Assert.Equal(tracked.Id, failure.FailedMessage.Id);
                var status = spaces.ClientStatus();
                Assert.Equal(1, status.CountExpiredSinceLastSuccessfulConnection);
                Assert.Equal(0, status.BufferedMessageCount);
            }
        }

        [Fact]
        public void TrackedMessageThatExpiresOnTheServerGetsADeliveryFailureReply()
        {
            using (var spaces = new TwoSpaces(FastPolling, serve: false))
            {
                var tracked = TwoSpaces.CreateNote("B", "A", "never collected");
                tracked.SetIsTracked(true);
                // A never collects this message because no server is listening; after the 1-second
                // expiry, B receives the failure. The 20-second limit gives the server side longer
                // to act.
                tracked.SetExpiresAt(DateTime.UtcNow.AddSeconds(1));
                spaces.StoreB.Store(tracked);
                // The server distributor has taken the message as soon as Store returns.
                Assert.Equal(1, spaces.ServerStatus().BufferedMessageCount);

                TestHost.WaitUntil(() => spaces.StoreB.GetMessages("B").Count == 1, 20);

                var failure = (DeliveryFailureEvent)spaces.StoreB.GetMessages("B").Single().Body;
                Assert.Equal(tracked.Id, failure.FailedMessage.Id);
                var status = spaces.ServerStatus();
                Assert.Equal(1, status.CountExpiredSinceLastSuccessfulConnection);
                Assert.Equal(0, status.BufferedMessageCount);
                Assert.EndsWith("1 message has expired while waiting for delivery since the last attempted connection.", status.Description);
            }
        }

        [Fact]
        public void QueuedMessagesAreRevokedBeforeTheyAreSent()
        {
            using (var spaces = new TwoSpaces(FastPolling, serve: false))
            {
                var toB = TwoSpaces.CreateNote("A", "B", "revoked on the client");
                spaces.StoreA.Store(toB);
                var toA = TwoSpaces.CreateNote("B", "A", "revoked on the server");
                spaces.StoreB.Store(toA);
                // Waits until the client distributor holds toB, so revocation is exercised against
                // its queue.
                TestHost.WaitUntil(() => spaces.ClientStatus().BufferedMessageCount == 1);

                Message revoked;
                // The first revoke hands back the same instance; a second attempt on the same id
                // returns false. Both buffers are then empty.
                Assert.True(spaces.StoreA.TryRevoke(toB.Id, out revoked));
                Assert.Same(toB, revoked);
                Assert.False(spaces.StoreA.TryRevoke(toB.Id, out revoked));
                Assert.True(spaces.StoreB.TryRevoke(toA.Id, out revoked));
                Assert.Same(toA, revoked);
                Assert.False(spaces.StoreB.TryRevoke(toA.Id, out revoked));
                Assert.Equal(0, spaces.ClientStatus().BufferedMessageCount);
                Assert.Equal(0, spaces.ServerStatus().BufferedMessageCount);
            }
        }

        [Fact]
        public void RemovedAndDisposedDistributorsTakeNoMoreMessages()
        {
            using (var spaces = new TwoSpaces(FastPolling))
            {
                // Without the mapping, nothing takes A's outgoing message, so it stays in StoreA
                // under "B"; likewise for B after its endpoint is removed.
                Assert.True(spaces.ClientA.RemoveEndpointMapping("B"));
                spaces.StoreA.Store(TwoSpaces.CreateNote("A", "B", "kept"));
                Assert.Single(spaces.StoreA.GetMessages("B"));

                Assert.True(spaces.ServerB.RemoveEndpoint("A"));
                spaces.StoreB.Store(TwoSpaces.CreateNote("B", "A", "kept"));
                Assert.Single(spaces.StoreB.GetMessages("A"));
            }
        }

        [Fact]
        public void DisposeEndsTheWorkerThreads()
        {
            var spaces = new TwoSpaces(FastPolling);
            // Cast to the subscription interface so CanAccept can be read after disposal.
            var connection = (IMessageStoreSubscription)spaces.Connection;

            spaces.Dispose();

            // A disposed connection accepts nothing, so the note stored next remains in StoreA
            // under "B".
            Assert.False(connection.CanAccept);
            spaces.StoreA.Store(TwoSpaces.CreateNote("A", "B", "after dispose"));
            Assert.Single(spaces.StoreA.GetMessages("B"));
        }
    }
}

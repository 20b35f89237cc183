using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Pipefish.Core;
using Pipefish.Errors;

namespace Pipefish.Transport.SecureTcp.MessageExchange.Server
{
    /// <summary>
    ///   The messages waiting for one remote client, and the batch last handed out to it until its delivery is confirmed.
    /// </summary>
    internal class ClientBuffer : IMessageStoreSubscription
    {
        private readonly string remoteSpace;
        private readonly IMessageStore store;
        private readonly object sync = new object();
        private readonly List<Message> queued = new List<Message>();
        /// <summary>
        /// Messages handed out but not yet confirmed. Dequeue returns them again until
        /// ReleaseLastBatch removes them.
        /// </summary>
        private readonly List<Message> lastBatch = new List<Message>();
        private int countExpiredSinceLastSuccessfulConnection;

        public ClientBuffer(string remoteSpace, IMessageStore store)
        {
            if (remoteSpace == null) throw new ArgumentNullException("remoteSpace");
            if (store == null) throw new ArgumentNullException("store");
            this.remoteSpace = remoteSpace;
            this.store = store;
        }

        public string Name
        {
            get { return this.remoteSpace; }
        }

        public bool CanAccept
        {
            get { return true; }
        }

        public int BufferedMessageCount
        {
            get
            {
                lock (this.sync)
                {
                    // Includes the unreleased batch. For example, with 3 queued and 2 dequeued but
                    // unreleased, this is still 3.
                    return this.queued.Count + this.lastBatch.Count;
                }
            }
        }

        public int CountExpiredSinceLastSuccessfulConnection
        {
            get { return this.countExpiredSinceLastSuccessfulConnection; }
        }

        public void Accept(Message message)
        {
            lock (this.sync)
            {
                this.queued.Add(message);
                // Wakes a Dequeue that is waiting for more messages.
                Monitor.PulseAll(this.sync);
            }
        }

        public bool TryRevoke(Guid messageId, out Message revokedMessage)
        {
            lock (this.sync)
            {
                // Only queued messages can be revoked; one already in the handed-out batch cannot.
                // Two queued messages sharing an Id make SingleOrDefault throw.
                revokedMessage = this.queued.SingleOrDefault(m => m.Id == messageId);
                return revokedMessage != null && this.queued.Remove(revokedMessage);
            }
        }

        /// <summary>
        ///   Hands out the last batch again when it was never released, else up to <paramref name="maximum"/> queued
        ///   messages, waiting up to <paramref name="maximumWait"/> for more when fewer are ready.
        /// </summary>
        public IList<Message> Dequeue(int maximum, TimeSpan? maximumWait)
        {
            lock (this.sync)
            {
                // New messages are taken only once the previous batch is fully released.
                if (this.lastBatch.Count == 0)
                {
                    if (maximumWait.HasValue)
                    {
                        // The deadline is fixed once, so repeated wake-ups never extend the total
                        // wait. Monitor.Wait returning false means the time ran out.
                        var waitUntil = DateTime.UtcNow + maximumWait.Value;
                        while (this.queued.Count < maximum)
                        {
                            var remaining = waitUntil - DateTime.UtcNow;
                            if (remaining <= TimeSpan.Zero || !Monitor.Wait(this.sync, remaining))
                                break;
                        }
                    }

                    // This may hold fewer than maximum messages, or none.
                    var batch = this.queued.Take(maximum).ToList();
                    this.queued.RemoveRange(0, batch.Count);
                    this.lastBatch.AddRange(batch);
                }

                // Returns a copy, so callers cannot change lastBatch.
                return this.lastBatch.ToList();
            }
        }

        public void ReleaseLastBatch(IList<Message> delivered)
        {
            if (delivered == null) throw new ArgumentNullException("delivered");

            lock (this.sync)
            {
                var deliveredIds = new HashSet<Guid>(delivered.Select(m => m.Id));
                // Messages not listed as delivered stay in lastBatch and are handed out again.
                this.lastBatch.RemoveAll(m => deliveredIds.Contains(m.Id));
                // A release counts as a successful connection, so the expiry count starts over.
                this.countExpiredSinceLastSuccessfulConnection = 0;
            }
        }

        public void CheckExpiry()
        {
            var now = DateTime.UtcNow;
            List<Message> expired;
            lock (this.sync)
            {
                expired = this.queued.Where(m =>
                {
                    var expiresAt = m.TryGetExpiresAt();
                    return expiresAt.HasValue && expiresAt.Value <= now;
                }).ToList();

                // Only queued messages expire here. A handed-out batch is never checked.
                this.queued.RemoveAll(expired.Contains);
                this.countExpiredSinceLastSuccessfulConnection += expired.Count;
            }

            // Store calls run after the lock is released, so the buffer's lock is not held during
            // the store's work.
            foreach (var expiredMessage in expired)
            {
                this.store.ConfirmAccepted(expiredMessage);

                var isTracked = expiredMessage.TryGetIsTracked();
                // An untracked expired message is dropped with no reply.
                if (isTracked.HasValue && isTracked.Value)
                {
                    var error = new Error("The message expired before the remote machine collected it.", "Remote space: " + this.remoteSpace);
                    // Reply swaps the addresses, so the failure goes back to the original sender.
                    this.store.Store(expiredMessage.Reply(new Messages.Delivery.DeliveryFailureEvent(expiredMessage, error)));
                }
            }
        }
    }
}

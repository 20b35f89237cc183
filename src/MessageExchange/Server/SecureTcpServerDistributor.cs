/*
 * Keeps one buffered message queue per remote space for clients of the secure TCP server, and
 * tracks each queue's connection status. AddEndpoint creates a ClientBuffer over the shared
 * message store and subscribes it to the store; RemoveEndpoint drops the entry and unsubscribes
 * it. During an exchange, Serves supplies the expected client thumbprint, Dequeue hands out a
 * batch, and Confirm confirms each delivered message in the store and releases the batch, while
 * ConnectionFailed records errors instead. One lock guards the dictionary, every queue's status
 * fields and the disposed flag, and the one-shot expiry timer takes the same lock for each sweep.
 */
namespace Pipefish.Transport.SecureTcp.MessageExchange.Server
{
    using Pipefish.Core;
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Threading;
    using Pipefish.Diagnostics;
    using Pipefish.Util;

    public class SecureTcpServerDistributor : IDistributor, IDisposable
    {
        /// <summary>
        /// Delay before each expiry sweep; the timer is re-armed after every sweep rather than
        /// given a period, so sweeps never overlap.
        /// </summary>
        private static readonly TimeSpan ExpiryCheckInterval = TimeSpan.FromSeconds(15);
        private readonly IMessageStore store;
        /// <summary>
        /// Guards clientQueues, the status fields of every SecureClientQueue, and the disposed
        /// flag.
        /// </summary>
        readonly object sync = new object();
        readonly IDictionary<string, SecureClientQueue> clientQueues = new Dictionary<string, SecureClientQueue>();
        readonly Timer expiryCheckTimer;
        /// <summary>
        /// Set under sync by Dispose and read under the same lock before re-arming, so the timer is
        /// never changed once disposal has begun.
        /// </summary>
        bool disposed;

        public SecureTcpServerDistributor(IMessageStore store)
        {
            if (store == null)
            {
                throw new ArgumentNullException("store");
            }

            this.store = store;
            // Fires once after the interval, with an infinite period; CheckExpiry re-arms it at
            // the end of each run.
            this.expiryCheckTimer = new Timer(CheckExpiry, null, ExpiryCheckInterval, TimeoutEx.InfiniteTimeSpan);
        }

        private void CheckExpiry(object state)
        {
            lock (this.sync)
            {
                try
                {
                    foreach (var clientQueue in this.clientQueues)
                    {
                        clientQueue.Value.Buffer.CheckExpiry();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed so the finally block still re-arms the timer
                    // and later sweeps keep running.
                    Log.Error(ex, "Error while checking Secure TCP Server queue message expiry.");
                }
                finally
                {
                    if (!this.disposed)
                    {
                        this.expiryCheckTimer.Change(ExpiryCheckInterval, TimeoutEx.InfiniteTimeSpan);
                    }
                }
            }
        }

        public void AddEndpoint(string remoteSpace, string thumbprint)
        {
            if (remoteSpace == null)
            {
                throw new ArgumentNullException("remoteSpace");
            }

            lock (this.sync)
            {
                // A remote space can be added only once; a second add throws and leaves the first
                // queue and its store subscription untouched.
                if (this.clientQueues.ContainsKey(remoteSpace))
                {
                    throw new InvalidOperationException("Endpoint already added");
                }

                // The thumbprint is stored as given, with no null check, and is later returned by
                // Serves for the caller to compare.
                var clientQueue = new SecureClientQueue(thumbprint, new ClientBuffer(remoteSpace, this.store));
                clientQueue.StatusMessage = "No activity has occurred on the connection yet.";
                this.clientQueues.Add(remoteSpace, clientQueue);
                // Subscribing inside the lock keeps the dictionary entry and the store
                // subscription added together.
                this.store.Subscribe(clientQueue.Buffer);
            }
        }

        public bool RemoveEndpoint(string remoteSpace)
        {
            if (remoteSpace == null)
            {
                throw new ArgumentNullException("remoteSpace");
            }

            lock (this.sync)
            {
                // Unsubscribes only when an entry was actually removed; an unknown remote space
                // returns false without calling the store.
                if (this.clientQueues.Remove(remoteSpace))
                {
                    this.store.Unsubscribe(remoteSpace);
                    return true;
                }
            }

            return false;
        }

        public IList<Message> Dequeue(string remoteSpace, EndPoint clientEndPoint, int maximum, TimeSpan? maximumWait)
        {
            lock (this.sync)
            {
                // The dictionary indexer throws KeyNotFoundException for a remote space that was
                // never added or has since been removed.
                var queue = this.clientQueues[remoteSpace];
                queue.StatusMessage = string.Format("A message exchange has been initiated on the connection from {0}.", clientEndPoint);
                return queue.Buffer.Dequeue(maximum, maximumWait);
            }
        }

        public void Confirm(string remoteSpace, IList<Message> delivered, EndPoint clientEndPoint)
        {
            // Confirmation in the store happens outside the lock, and before the batch is released
            // from the buffer under the lock.
            foreach (Message message in delivered)
            {
                this.store.ConfirmAccepted(message);
            }

            lock (this.sync)
            {
                var queue = this.clientQueues[remoteSpace];
                queue.StatusMessage = string.Format("The connection is functioning normally. The client last exchanged messages from {0}.", clientEndPoint);
                // This success time is what TryGetConnectionStatus compares with the last failure
                // to decide whether to add the expired-message note.
                queue.LastSuccessfulConnectionAttempt = DateTimeOffset.Now;
                queue.Buffer.ReleaseLastBatch(delivered);
            }
        }

        public void Store(IList<Message> messages)
        {
            foreach (Message message in messages)
            {
                this.store.Store(message);
            }
        }

        public bool Serves(string remoteSpace, out string expectedThumbprint)
        {
            lock (this.sync)
            {
                // Cleared first so the out value is null whenever false is returned.
                expectedThumbprint = null;
                SecureClientQueue queue;
                if (!this.clientQueues.TryGetValue(remoteSpace, out queue))
                {
                    return false;
                }

                expectedThumbprint = queue.ClientThumbprint;
                return true;
            }
        }

        public bool TryGetConnectionStatus(string remoteSpace, out ConnectionStatus status)
        {
            lock (this.sync)
            {
                SecureClientQueue queue;
                if (!this.clientQueues.TryGetValue(remoteSpace, out queue))
                {
                    status = null;
                    return false;
                }

                var message = queue.StatusMessage;
                // The note is added only when some messages expired and either no failure was
                // recorded or the last success is later than the last failure. With a count of 3
                // the text gains " 3 messages have expired while waiting..."; with a count of 1 it
                // reads "1 message has".
                if (queue.Buffer.CountExpiredSinceLastSuccessfulConnection != 0 &&
                    (queue.LastFailedConnectionAttempt == null ||
                     queue.LastSuccessfulConnectionAttempt > queue.LastFailedConnectionAttempt))
                {
                    message += " " + string.Format(
                        "{0} {1} expired while waiting for delivery since the last attempted connection.",
                        queue.Buffer.CountExpiredSinceLastSuccessfulConnection,
                        queue.Buffer.CountExpiredSinceLastSuccessfulConnection == 1 ? "message has" : "messages have");
                }

                status = new ConnectionStatus(
                    "Secure TCP server",
                    message,
                    "",
                    queue.Buffer.BufferedMessageCount,
                    queue.Buffer.CountExpiredSinceLastSuccessfulConnection,
                    queue.LastSuccessfulConnectionAttempt,
                    queue.LastFailedConnectionAttempt,
                    queue.LastError);

                return true;
            }
        }

        public IStreamClient GetStreamClient(string remoteSpace)
        {
            return null;
        }

        public void ConnectionFailed(string remoteSpace, string message, EndPoint clientEndPoint)
        {
            lock (this.sync)
            {
                SecureClientQueue queue;
                // An unknown remote space is ignored; no entry is created for it.
                if (this.clientQueues.TryGetValue(remoteSpace, out queue))
                {
                    queue.LastFailedConnectionAttempt = DateTimeOffset.Now;
                    // The text is wrapped in a PipefishException so both overloads store LastError
                    // as an exception.
                    queue.LastError = new PipefishException(message);
                    queue.StatusMessage = string.Format("The last attempt to exchange messages from {0} failed.", clientEndPoint);
                }
            }
        }

        public void ConnectionFailed(string remoteSpace, Exception error, EndPoint clientEndPoint)
        {
            lock (this.sync)
            {
                SecureClientQueue queue;
                if (this.clientQueues.TryGetValue(remoteSpace, out queue))
                {
                    queue.LastFailedConnectionAttempt = DateTimeOffset.Now;
                    queue.StatusMessage = string.Format("The last attempt to exchange messages from {0} failed.", clientEndPoint);
                    queue.LastError = error;
                }
            }
        }

        public void Dispose()
        {
            lock (this.sync)
            {
                // Setting this under the lock means a sweep in progress either finishes its re-arm
                // first or sees the flag and skips it.
                this.disposed = true;
            }

            using (var manualResetEvent = new ManualResetEvent(false))
            {
                // Dispose with a wait handle signals once any running callback has finished, so
                // waiting here means no sweep is still running when Dispose returns.
                if (this.expiryCheckTimer.Dispose(manualResetEvent))
                {
                    manualResetEvent.WaitOne();
                }
            }
        }
    }
}

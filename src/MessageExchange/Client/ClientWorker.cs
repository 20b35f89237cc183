/*
 * Runs a background thread per remote, started in the constructor, that loops until Dispose. Each
 * pass moves messages handed in through Accept from a concurrent queue into the outgoing list and
 * checks for an error pause. It then exchanges with the remote when a poll is due, when the
 * previous pass could stream, or when messages are waiting. The outgoing list and error state are
 * changed under sync, while the polling stack has its own lock. A failure starts a one-second
 * pause. During that pause overdue outgoing messages expire, and tracked ones get a failure reply.
 * DescribeStatus reads these fields to report the connection's state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Pipefish.Core;
using Pipefish.Diagnostics;
using Pipefish.Errors;
using Pipefish.Transport.SecureTcp.MessageExchange.Contracts.V1;
using Pipefish.Transport.SecureTcp.Streaming.Client;
using Pipefish.Transport.SecureTcp.Util;
using Pipefish.Util;
using Message = Pipefish.Core.Message;

namespace Pipefish.Transport.SecureTcp.MessageExchange.Client
{
	/// <summary>
	///   Encapsulates functionality related to a single endpoint
	/// </summary>
	internal sealed partial class ClientWorker : IPollingConnection, IDisposable, IMessageStoreSubscription
	{
		private const int BatchSize = 10;
		private const string ProtocolVersionSlug = "/v1";
		/// <summary>
		/// Longest wait between passes that did not stream; Accept can wake the loop earlier
		/// through inputQueueReady.
		/// </summary>
		private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(100);
		/// <summary>
		/// Length of the pause set after each failed pass; passes inside it make no exchange.
		/// </summary>
		private static readonly TimeSpan MinimumErrorInterval = TimeSpan.FromSeconds(1);

		private readonly Uri remoteMx;
		private readonly string remoteMxAsString;
		private readonly string connectionSummary;
		private readonly string localSpace;
		private readonly X509Certificate2 clientCertificate;
		private readonly string remoteSpace;
		private readonly string remoteServerThumbprint;
		private readonly IMessageStore messageStore;
		/// <summary>
		/// Accept can run on other threads, so messages land here without taking sync, and the
		/// runner moves them into allOutgoing under sync.
		/// </summary>
		private readonly ConcurrentQueue<Message> inputQueue = new ConcurrentQueue<Message>();
		private readonly AutoResetEvent inputQueueReady = new AutoResetEvent(false);

		private readonly Queue<string> connectionLog = new Queue<string>();
		private readonly object connectionLogLock = new object();
		private readonly object sync = new object();
		/// <summary>
		/// Volatile so Dispose on another thread sees them: stopping ends the loop, and running
		/// clears once Run has returned.
		/// </summary>
		private volatile bool running;
		private volatile bool stopping;
		private readonly List<Message> allOutgoing = new List<Message>();
		/// <summary>
		/// Base time for the schedule: a poll is due at this time plus the top of pollSeq. Setting
		/// it at construction makes the first poll wait one full interval.
		/// </summary>
		private DateTime lastExchangeUtc;
		private Exception currentError;
		private DateTime? errorPauseUntil;

		// These fields are mutable state that is used to display the status of the connection:
		private Exception lastError;
		private DateTimeOffset? lastSuccessfulExchange;
		private DateTimeOffset? lastFailedExchange;
		private int countExpiredSinceSuccessfulConnection;
		private readonly object syncPollSeq = new object();
		/// <summary>
		/// The top of the stack is the current interval, popped after each due poll until one
		/// remains and then repeated. For example [1s, 5s, 30s] polls after 1s, then 5s, then every
		/// 30s.
		/// </summary>
		private Stack<TimeSpan> pollSeq;
		private Uri remoteApiRoot;

		public ClientWorker(string localSpace, X509Certificate2 clientCertificate, string remoteSpace, string remoteServerThumbprint, Uri remoteApiRoot, IMessageStore messageStore, IList<TimeSpan> pollingSequence)
		{
			if (localSpace == null) throw new ArgumentNullException("localSpace");
			if (clientCertificate == null) throw new ArgumentNullException("clientCertificate");
			if (remoteSpace == null) throw new ArgumentNullException("remoteSpace");
			if (remoteServerThumbprint == null) throw new ArgumentNullException("remoteServerThumbprint");
			if (remoteApiRoot == null) throw new ArgumentNullException("remoteApiRoot");
			if (messageStore == null) throw new ArgumentNullException("messageStore");
			if (pollingSequence == null) throw new ArgumentNullException("pollingSequence");

			this.remoteApiRoot = remoteApiRoot;
			remoteMx = new Uri(remoteApiRoot + "mx" + ProtocolVersionSlug);
			remoteMxAsString = remoteMx.ToString();
			connectionSummary = "Secure TCP connection to " + remoteMxAsString;
			this.localSpace = localSpace;
			this.clientCertificate = clientCertificate;
			this.remoteSpace = remoteSpace;
			this.remoteServerThumbprint = remoteServerThumbprint;
			this.messageStore = messageStore;
			
			// Installed before the thread starts because Run reads pollSeq on its first pass; an
			// empty sequence throws here.
			SetPollingSequence(pollingSequence);
			lastExchangeUtc = DateTime.UtcNow;

			// Start the runner thread 
			var thread = new Thread(Run);
			// Set before Start, so a Dispose that comes right away still waits for the thread.
			running = true;
			thread.Start();
		}

		ConnectionStatus DescribeStatus()
		{
			string statusDescription;
			// With neither time set there has been no attempt yet; a success newer than any
			// failure counts as healthy.
			if (!lastFailedExchange.HasValue && !lastSuccessfulExchange.HasValue)
			{
				statusDescription = "The connection hasn't attempted to exchange messages yet.";
			}
			else if (!lastFailedExchange.HasValue || lastSuccessfulExchange > lastFailedExchange)
			{
				statusDescription = "The connection is functioning normally.";
			}
			else
			{
				statusDescription = "The last attempt to exchange messages failed.";
			}

			TimeSpan nextPollTimeSpan;
			lock (syncPollSeq)
			{
				nextPollTimeSpan = pollSeq.Peek();
			}

			// Same due time that NextPoll tests; untilNextPoll goes negative when a poll is
			// overdue.
			var nextAttemptDueUtc = lastExchangeUtc + nextPollTimeSpan;
			var now = DateTime.UtcNow;

			var untilNextPoll = nextAttemptDueUtc - now;

			if (nextPollTimeSpan == TimeoutEx.InfiniteTimeSpan)
			{
				statusDescription += " The connection is idle and won't poll until an outgoing message is sent.";
			}
			else if (!errorPauseUntil.HasValue || nextAttemptDueUtc >= errorPauseUntil)
			{
				statusDescription += string.Format(" The next scheduled poll is due in {0}.", Format.Moment(untilNextPoll));
			}
			else
			{
				var errorPauseSpan = errorPauseUntil.Value - DateTime.UtcNow;
				statusDescription += string.Format(" The connection will wait for {0} before trying again.", Format.Moment(errorPauseSpan));
			}

			string statusDiagnostics;
			lock (connectionLogLock)
				statusDiagnostics = string.Join(Environment.NewLine, connectionLog);

			return new ConnectionStatus(connectionSummary, statusDescription, statusDiagnostics, allOutgoing.Count, countExpiredSinceSuccessfulConnection,
				lastSuccessfulExchange, lastFailedExchange, lastError);
		}

		void Run()
		{
			var connectedRecently = false;
			Exception lastLoggedError = null;

			while (!stopping)
			{
				var canStreamNextIteration = false;

				// TryRevoke takes the same lock, so a message cannot be revoked halfway through a
				// pass.
				lock (sync)
				{
					try
					{
						DrainInput();

						// Kept so that a failure with the same type and message as the pending
						// error is logged at debug level, not as a fresh error.
						lastLoggedError = currentError;

						if (!ProcessErrorPause())
						{
							// NextPoll is tested first and so runs on every pass outside a pause,
							// popping a due interval even when another condition also holds.
							if (NextPoll() || connectedRecently || HasOutgoing)
							{
								canStreamNextIteration = PerformExchange();
								// Reached only if the exchange did not throw, so only a clean pass
								// resets the schedule base and the expiry count.
								lastExchangeUtc = DateTime.UtcNow;
								lastSuccessfulExchange = DateTimeOffset.Now;
								countExpiredSinceSuccessfulConnection = 0;
							}
						}
					}
					catch (Exception e)
					{
						if (lastLoggedError != null && lastLoggedError.GetType() == e.GetType() && lastLoggedError.Message == e.Message)
						{
                            Pipefish.Diagnostics.Log.DebugFormat("Error {0} still raised when posting to {1}", e.Message, remoteMxAsString);
						}
						else
						{
							Pipefish.Diagnostics.Log.Error(e, "Error posting to: " + remoteMxAsString);
						}
						SetPauseOnError(e);
					}
				}
					
				// After a pass that can stream, loop at once; otherwise wait up to TickInterval or
				// until Accept signals.
				if (!canStreamNextIteration)
				{
					// Wait until TIMEOUT or until we are notified there's something to do
					inputQueueReady.WaitOne(TickInterval);
				}

				connectedRecently = canStreamNextIteration;
			}

			// Lets the wait loop in Dispose finish.
			running = false;
		}

		private void SetPauseOnError(Exception error)
		{
			currentError = lastError = error;
			lastFailedExchange = DateTimeOffset.Now;
			// The pause starts now; passes until then skip exchanges but still expire messages.
			errorPauseUntil = DateTime.UtcNow + MinimumErrorInterval;
			ExpireOnError(error);
		}

		private bool ProcessErrorPause()
		{
			// Each pass inside the pause expires overdue messages using the error that started it.
			if (errorPauseUntil.HasValue && errorPauseUntil.Value > DateTime.UtcNow)
			{
				ExpireOnError(currentError);
				return true;
			}

			errorPauseUntil = null;
			currentError = null;

			return false;
		}

		private void ExpireOnError(Exception exception)
		{
			var now = DateTime.UtcNow;
			// Collected into a list first because allOutgoing is changed in the loop below.
			var expired = allOutgoing.Where((m) =>
			{
				var expiresAt = m.TryGetExpiresAt();
				return expiresAt.HasValue && expiresAt.Value <= now;
			}).ToList();

			foreach (var expiredMessage in expired)
			{
				allOutgoing.Remove(expiredMessage);

				messageStore.ConfirmAccepted(expiredMessage);

				countExpiredSinceSuccessfulConnection++;
				
				var isTracked = expiredMessage.TryGetIsTracked();

				// Only messages whose tracked flag is present and true get a DeliveryFailureEvent
				// reply, stored back into the message store.
				if (isTracked.HasValue && isTracked.Value)
				{
					// exception is not null here because currentError and errorPauseUntil are set
					// together and cleared together.
					var deliveryFailed = new Messages.Delivery.DeliveryFailureEvent(expiredMessage, exception.ToError("The remote machine could not be reached."));
					var failureReply = expiredMessage.Reply(deliveryFailed);
					messageStore.Store(failureReply);
				}
			}
		}

		private bool HasOutgoing
		{
			get { return allOutgoing.Count > 0; }
		}

		private void DrainInput()
		{
			// Takes only the count present on entry, so a steady stream of arrivals cannot hold
			// the loop; later arrivals wait for the next pass.
			for (int enqueued = inputQueue.Count, i = 0; i < enqueued; i++)
			{
				Message m;
				if (!inputQueue.TryDequeue(out m))
				{
					return;
				}

				allOutgoing.Add(m);
			}
		}

		private bool NextPoll()
		{
			lock (syncPollSeq)
			{
				var nextPollTimeSpan = pollSeq.Peek();
				if (nextPollTimeSpan == TimeoutEx.InfiniteTimeSpan)
				{
					// Indefinite -- never poll in this scenario
					return false;
				}

				var now = DateTime.UtcNow;
				// For example, a last exchange at t with a top interval of 10s is not due before
				// t+10s.
				if (now < lastExchangeUtc + nextPollTimeSpan)
				{
					// No need to poll
					return false;
				}

				// The last interval is never popped, so it repeats and Peek never meets an empty
				// stack.
				if (pollSeq.Count > 1)
				{
					pollSeq.Pop();
				}

				return true;
			}
		}

		private static List<Message> CreateTransferReceipts(IEnumerable<Message> outgoing)
		{
			// Receipts are made only for messages that opt in; each goes from an anonymous actor
			// in the sender's space back to the sender and names the original id.
			return outgoing
				.Where((o) => o.TryGetSupportsEagerTransferReceipt() == true)
				.Select((o) => new Message(new ActorId("Anonymous", o.From.Space), o.From, new EagerTransferReceipt(o.Id))).ToList();
		}

		/// <inheritdoc />
		public void SetPollingSequence(IList<TimeSpan> pollingSequence)
		{
			string asString;
			lock (syncPollSeq)
			{
				// Logs at most three intervals plus a count; five intervals print the first three,
				// then "... (5 intervals)".
				asString = string.Join(", ", pollingSequence.Take(3));
				if (pollingSequence.Count > 3)
					asString = asString + "... (" + pollingSequence.Count + " intervals)";

				Pipefish.Diagnostics.Log.Debug("Polling sequence for " + remoteMxAsString + " now: " + asString);

				// Checked before pollSeq is replaced, so an empty sequence leaves the old schedule
				// in place.
				if (!pollingSequence.Any())
				{
					throw new ArgumentException("Polling sequence must be non-empty (include Timeout.InfiniteTimeSpan to never poll)");
				}

				// Reversed so the first interval ends up on top of the stack.
				pollSeq = new Stack<TimeSpan>(pollingSequence.Reverse());
			}
		}

		/// <inheritdoc />
		public IList<TimeSpan> GetPollingSequence()
		{
			lock (syncPollSeq)
			{
				// A Stack enumerates from the top, so this returns the remaining intervals in
				// schedule order, without those already popped.
				return new List<TimeSpan>(pollSeq);
			}
		}

		/// <inheritdoc />
		public void Dispose()
		{
			// The loop ends after its current pass; the event is disposed only once Run has
			// exited, since Run waits on it.
			stopping = true;
			while (running)
			{
				Thread.Sleep(20);
			}

			inputQueueReady.Dispose();
		}

		/// <inheritdoc />
		public string Name
		{
			get { return remoteSpace; }
		}

		/// <inheritdoc />
		public bool CanAccept
		{
			get { return !stopping; }
		}

		/// <inheritdoc />
		public void Accept(Message message)
		{
			inputQueue.Enqueue(message);
			// Wakes the runner from its tick wait so the message is moved in on the next pass.
			inputQueueReady.Set();
		}

		/// <inheritdoc />
		public bool TryRevoke(Guid messageId, out Message revokedMessage)
		{
			lock (sync)
			{
				// Only messages already moved into allOutgoing can be found; one still in
				// inputQueue is not. SingleOrDefault throws if two outgoing messages share the id.
				var revoked = allOutgoing.SingleOrDefault(m => m.Id == messageId);
				if (revoked != null)
				{
					var unsent = new Queue<Message>(allOutgoing.Where(m => !ReferenceEquals(m, revoked)));
					allOutgoing.Clear();
					allOutgoing.AddRange(unsent);

					Pipefish.Diagnostics.Log.Debug("Secure TCP client worker dropping revoked message " + messageId);
					
					revokedMessage = revoked;
					return true;
				}

				revokedMessage = null;
				return false;
			}
		}

		public ConnectionStatus GetStatus()
		{
			return DescribeStatus();
		}

		public IStreamClient CreateStreamClient()
		{
			return new StreamClient(remoteApiRoot, clientCertificate, remoteServerThumbprint);
		}
		#region [ Boring code below ]

		void Log(string s)
		{
			lock (connectionLogLock)
			{
				// Each entry is tagged with thread id and UTC time; only the newest 52 are kept,
				// and DescribeStatus joins them as diagnostics.
				connectionLog.Enqueue(string.Format("{0,-5} @ {1:O}: {2}", Thread.CurrentThread.ManagedThreadId, DateTimeOffset.UtcNow, s));
				while (connectionLog.Count > 52)
					connectionLog.Dequeue();
			}
		}

		#endregion
	}
}

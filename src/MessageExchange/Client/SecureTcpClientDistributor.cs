using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Pipefish.Diagnostics;

namespace Pipefish.Transport.SecureTcp.MessageExchange.Client
{
	/// <summary>
	///   Distributor with multiple polling endpoints. Each polling endpoint has a separate authentication mechanism,
	///   i.e. for the client to use when it identifies itself with the server, and for the client to validate the server.
	///   
	///   There is one worker instance per remote, which maintains its own thread of execution.
	/// </summary>
	public sealed class SecureTcpClientDistributor : IDisposable, IDistributor
	{
		private readonly IMessageStore messageStore;
		private readonly ConcurrentDictionary<string, ClientWorker> workers = new ConcurrentDictionary<string, ClientWorker>();
		/// <summary>
		/// A single-entry sequence is never popped, so the default is to poll every 10 seconds
		/// indefinitely.
		/// </summary>
		private static readonly IList<TimeSpan> DefaultPollingSequence = new List<TimeSpan> { TimeSpan.FromSeconds(10) };

		/// <summary>
		/// Constructor
		/// </summary>
		public SecureTcpClientDistributor(IMessageStore messageStore)
		{
			this.messageStore = messageStore;
		}

		/// <summary>
		///   Add an endpoint mapping with a default polling sequence.
		/// </summary>
		/// <param name="localSpace">The local (virtual) space that resident services use to communicate</param>
		/// <param name="clientCertificate">The certificate to use to provide client credentials, including private-key</param>
		/// <param name="remoteSpace">The remote (virtual) space with which the local space is sending and receiving messages</param>
		/// <param name="remoteServerThumbprint">The expected thumbprint of the remote server (follow the 'trust-on-first-use' principle)</param>
		/// <param name="remoteApiRoot">The remote URI root, including any HTTPS prefix, for example https://remote.example:3521</param>
		public IPollingConnection AddEndpointMapping(
			string localSpace,
			X509Certificate2 clientCertificate,
			string remoteSpace, 
			string remoteServerThumbprint,
			Uri remoteApiRoot)
		{
			return AddEndpointMapping(localSpace, clientCertificate, remoteSpace, remoteServerThumbprint, remoteApiRoot, DefaultPollingSequence);
		}

		/// <summary>
		///   Initialize endpoint mapping.
		/// </summary>
		/// <param name="localSpace">The local (virtual) space that resident services use to communicate</param>
		/// <param name="clientCertificate">The certificate to use to provide client credentials, including private-key</param>
		/// <param name="remoteSpace">The remote (virtual) space with which the local space is sending and receiving messages</param>
		/// <param name="remoteServerThumbprint">The expected thumbprint of the remote server (follow the 'trust-on-first-use' principle)</param>
		/// <param name="remoteApiRoot">The remote URI root, including any HTTPS prefix, for example https://remote.example:3521</param>
		/// <param name="initialPollingSequence">The initial polling sequence to use on this object instance</param>
		public IPollingConnection AddEndpointMapping(
			string localSpace,
			X509Certificate2 clientCertificate,
			string remoteSpace, 
			string remoteServerThumbprint,
			Uri remoteApiRoot,
			IList<TimeSpan> initialPollingSequence)
		{
			// The worker's thread starts in its constructor, before the duplicate check. Any
			// failure below must dispose it, or its thread would keep running.
			var worker = new ClientWorker(localSpace, clientCertificate, remoteSpace, remoteServerThumbprint, remoteApiRoot,
				messageStore, initialPollingSequence);

			try
			{
				// Mappings are keyed only by remoteSpace; a second mapping for the same remote
				// throws even if the other arguments differ.
				if (!workers.TryAdd(remoteSpace, worker))
				{
					throw new InvalidOperationException("Mapping already added");
				}

				messageStore.Subscribe(worker);

				return worker;
			}
			catch (Exception)
			{
				worker.Dispose();
				throw;
			}
		}

		/// <summary>
		///   Don't accept any more messages to send to the specified remote host, and that the remote server should
		///   not send messages to the local machine, regardless of authentication status of the remote.
		/// </summary>
		public bool RemoveEndpointMapping(string remoteSpace)
		{
			ClientWorker worker;
			var removed = workers.TryRemove(remoteSpace, out worker);
			if (removed)
			{
				// The worker is unsubscribed before it is disposed, so the store stops offering it
				// messages before its thread stops.
				messageStore.Unsubscribe(remoteSpace);
				worker.Dispose();
			}
			return removed;
		}

		/// <summary>
		///   Release all resources
		/// </summary>
		public void Dispose()
		{
			// Each Dispose blocks until that worker's thread exits, so workers stop one after
			// another; the dictionary keeps them afterwards.
			foreach (var worker in workers)
			{
				worker.Value.Dispose();
			}
		}

		/// <inheritdoc />
		public bool TryGetConnectionStatus(string remoteSpace, out ConnectionStatus status)
		{
			ClientWorker worker;
			if (!workers.TryGetValue(remoteSpace, out worker))
			{
				status = null;
				return false;
			}
			
			status = worker.GetStatus();
			return true;
		}

		public IStreamClient GetStreamClient(string remoteSpace)
		{
			ClientWorker worker;
			if (!workers.TryGetValue(remoteSpace, out worker))
			{
				// An unknown remote gives null rather than an exception.
				return null;
			}

			return worker.CreateStreamClient();
		}
	}
}

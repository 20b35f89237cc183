using System;
using System.Linq;
using Pipefish.Transport.SecureTcp.Client;
using Pipefish.Transport.SecureTcp.MessageExchange.Contracts.V1;

namespace Pipefish.Transport.SecureTcp.MessageExchange.Client
{
	internal sealed partial class ClientWorker
	{
		/// <summary>
		///   Posts up to one batch of outgoing messages and stores what the remote sends back.
		///   Returns true when messages came back or outgoing ones remain.
		/// </summary>
		private bool PerformExchange()
		{
			// A snapshot of at most BatchSize messages. Only these are removed later, so messages
			// added meanwhile wait for the next exchange.
			var outgoing = allOutgoing.Take(BatchSize).ToArray();
			var mxRequest = new MessageExchangeRequest { SubscriberSpace = localSpace, PublishedMessages = outgoing };
			var request = new SecureTcpRequest(Method.Post, remoteMx, remoteServerThumbprint, mxRequest);

			MessageExchangeResponse mxResponse = null;
			var client = new SecureTcpClient(clientCertificate, Log);
			client.Send(
				request,
				response =>
				{
					if (response.StatusCode != StatusCode.OK)
					{
						// Throwing here leaves nothing stored and nothing removed, so the batch
						// stays queued for the next attempt.
						throw new PipefishException("The request failed: " + response.StatusCode + Environment.NewLine + response.ReadContentAsText());
					}

					mxResponse = response.ReadContentAs<MessageExchangeResponse>();
				});

			foreach (var received in mxResponse.PublishedMessages)
			{
				messageStore.Store(received);
			}

			// Outgoing messages are removed and confirmed only after the reply's messages are
			// stored.
			foreach (var sent in outgoing)
			{
				allOutgoing.Remove(sent);
				messageStore.ConfirmAccepted(sent);
			}

			foreach (var receipt in CreateTransferReceipts(outgoing))
			{
				messageStore.Store(receipt);
			}

			// True asks the caller to exchange again without waiting for the next poll.
			return mxResponse.PublishedMessages.Length > 0 || HasOutgoing;
		}
	}
}

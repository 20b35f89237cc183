/*
 * Serves the message exchange endpoint: a client posts JSON naming its subscriber space and the
 * messages it publishes, and gets back up to ten messages queued for that space. Each call checks
 * that the space is served and compares the client's certificate thumbprint with the one
 * registered for the space. It then stores the incoming messages, dequeues outgoing ones, writes
 * the response and only then confirms the sent messages to the distributor. Failures after the
 * space is known are reported through ConnectionFailed, and a process-wide lock makes every
 * exchange run one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pipefish.Core;
using Pipefish.Transport.SecureTcp.MessageExchange.Contracts.V1;
using Pipefish.Transport.SecureTcp.Routing;
using Pipefish.Transport.SecureTcp.Server;
using Pipefish.Util;

namespace Pipefish.Transport.SecureTcp.MessageExchange.Server
{
    public class MessageExchangeModule : IRouteModule
    {
        /// <summary>
        /// Maximum number of messages dequeued for one reply.
        /// </summary>
        private const int BatchSize = 10;
        /// <summary>
        /// Static, so the lock is shared by every instance of the module, not held per instance.
        /// </summary>
        private static readonly object onlyOneExchangeAtOnce = new object();
        /// <summary>
        /// How long Dequeue may wait for more messages when the client sent only a few.
        /// </summary>
        private static readonly TimeSpan ReplyWaitTime = TimeSpan.FromMilliseconds(300);
        private const string ProtocolVersionSlug = "/v1";
        private readonly SecureTcpServerDistributor distributor;

        public MessageExchangeModule(SecureTcpServerDistributor distributor)
        {
            if (distributor == null) throw new ArgumentNullException("distributor");

            this.distributor = distributor;
        }

        public void AddRoutes(Router router)
        {
            // Registers POST /mx/v1 without allowing unauthorized access, so the router turns away
            // requests that are not authorized before this handler runs.
            router.Add(Method.Post, "/mx" + ProtocolVersionSlug, ExchangeMessages);
        }

        // this is serialised so that a remote machine does not swamp the receiver with calls. One at a time is plenty.
        private void ExchangeMessages(IncomingRequest request, IDictionary<string, string> parameters, OutgoingResponse response)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (parameters == null) throw new ArgumentNullException("parameters");
            if (response == null) throw new ArgumentNullException("response");
            // The comparison is exact, so a value with parameters, such as a charset suffix, is
            // rejected. This check runs before the lock and outside the failure reporting below.
            if (request.Headers.ContentType != "application/json")
                throw new PipefishException("JSON content is expected");

            // read the message
            MessageExchangeRequest mxRequest;
            string subscriberThumbprint;
            TimeSpan? maxWaitTime;
            Message[] gottenMessages;

            lock (onlyOneExchangeAtOnce)
            {
                mxRequest = Json.Deserialize<MessageExchangeRequest>(new StreamReader(request.Content));

                // not for this remote machine
                if (!this.distributor.Serves(mxRequest.SubscriberSpace, out subscriberThumbprint))
                {
                    Diagnostics.Log.DebugFormat("A connection attempt was made for unknown space {0} by {1}.",
                        mxRequest.SubscriberSpace, request.ClientEndPoint);
                    response.BadRequest(
                        "The incoming request was on a communication link (subscription) that is no longer valid. Reset connectivity to perform a new handshake and reestablish communication.");
                    return;
                }

                try
                {
                    // make sure it has the right certificate
                    if (subscriberThumbprint != request.ClientThumbprint)
                    {
                        response.Unauthorized();
                        this.distributor.ConnectionFailed(mxRequest.SubscriberSpace,
                            string.Format("The client at {0} provided a certificate with thumbprint {1}; the expected thumbprint was {2}.",
                                request.ClientEndPoint, request.ClientThumbprint, subscriberThumbprint),
                            request.ClientEndPoint);
                        return;
                    }

                    // publish any messages they sent
                    this.distributor.Store(mxRequest.PublishedMessages);

                    // if there are *only* small messages and the subscriber doesn't support receipt confirmation...
                    maxWaitTime = null;
                    // The wait applies only when the client sent 1 to 4 messages and none of them
                    // flags eager receipts, with a missing flag counting as false. For example, 3
                    // unflagged messages allow a wait of up to 300 ms, while 0 or 5 messages, or
                    // any flagged message, give null and no wait.
                    if (mxRequest.PublishedMessages.Length > 0 && mxRequest.PublishedMessages.Length < 5)
                        if (!mxRequest.PublishedMessages.Any(m => m.TryGetSupportsEagerTransferReceipt() ?? false))
                        {
                            // ...wait for a little bit to let some more messages pile up if there are any in the 
                            // publishing queue (so the requesting machine gets a bigger batch of work)
                            maxWaitTime = ReplyWaitTime;
                        }

                    // return their subscribed messages
                    gottenMessages = this.distributor.Dequeue(mxRequest.SubscriberSpace, request.ClientEndPoint, BatchSize, maxWaitTime).ToArray();
                    var mxResponse = new MessageExchangeResponse { PublishedMessages = gottenMessages };
                    response.Headers.ContentType = "application/json";

                    // The writer and stream are flushed inside the callback so the buffered JSON
                    // text reaches the stream before the callback ends. Confirm is called only
                    // after Send has returned.
                    response.Send(s =>
                        {
                            var streamWriter = new StreamWriter(s);
                            Json.Serialize(streamWriter, mxResponse);
                            streamWriter.Flush();
                            s.Flush();
                        });

                    // confirm delivery
                    this.distributor.Confirm(mxRequest.SubscriberSpace, gottenMessages, request.ClientEndPoint);
                }
                catch (Exception e)
                {
                    // notify the caller that the request was unsuccessful
                    this.distributor.ConnectionFailed(mxRequest.SubscriberSpace, e, request.ClientEndPoint);
                    // Rethrown after reporting so the router's error handler still sees the
                    // failure. Because Confirm follows Send, a failure while sending leaves the
                    // dequeued messages unconfirmed.
                    throw;
                }
            }
        }
    }
}

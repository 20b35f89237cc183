/*
 * JSON payloads for version 1 of the message exchange: the request names the subscriber space and
 * carries the messages it publishes, and the response carries the messages sent back.
 */
using Pipefish.Core;

namespace Pipefish.Transport.SecureTcp.MessageExchange.Contracts.V1
{
    public class MessageExchangeRequest
    {
        public string SubscriberSpace { get; set; }
        public Message[] PublishedMessages { get; set; }
    }

    public class MessageExchangeResponse
    {
        public Message[] PublishedMessages { get; set; }
    }
}

/*
 * A message type that holds only the Guid of another message, set once at construction.
 */
using System;

namespace Pipefish.Transport.SecureTcp.MessageExchange
{
    public class EagerTransferReceipt : IMessage
    {
        public EagerTransferReceipt(Guid transferredMessageId)
        {
            TransferredMessageId = transferredMessageId;
        }

        public Guid TransferredMessageId { get; private set; }
    }
}

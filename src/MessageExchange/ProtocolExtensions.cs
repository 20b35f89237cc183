/*
 * Reads and writes one boolean flag header on a message, delegating storage to the core
 * header-flag helpers under the header name below. The read side is nullable, and the exchange
 * module treats an absent flag as false.
 */
using Pipefish.Core;

namespace Pipefish.Transport.SecureTcp.MessageExchange
{
    public static class ProtocolExtensions
    {
        public const string SupportsEagerTransferReceiptHeader = "Supports-Eager-Transfer-Receipt";

        public static void SetSupportsEagerTransferReceipt(this Message @this, bool isEagerReceipt)
        {
            Core.ProtocolExtensions.SetHeaderFlag(@this, SupportsEagerTransferReceiptHeader, isEagerReceipt);
        }

        public static bool? TryGetSupportsEagerTransferReceipt(this Message @this)
        {
            return Core.ProtocolExtensions.TryGetHeaderFlag(@this, SupportsEagerTransferReceiptHeader);
        }
    }
}

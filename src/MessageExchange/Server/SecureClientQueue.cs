/*
 * Pairs a client certificate thumbprint with its buffer and keeps a mutable record of the latest
 * connection outcome. The thumbprint and buffer are required and fixed at construction. The
 * timestamps, last error and status message start null and are set by whoever records connection
 * attempts.
 */
using System;

namespace Pipefish.Transport.SecureTcp.MessageExchange.Server
{
    internal class SecureClientQueue
    {
        private readonly string clientThumbprint;
        private readonly ClientBuffer buffer;

        public SecureClientQueue(string clientThumbprint, ClientBuffer buffer)
        {
            if (clientThumbprint == null) throw new ArgumentNullException("clientThumbprint");
            if (buffer == null) throw new ArgumentNullException("buffer");
            this.clientThumbprint = clientThumbprint;
            this.buffer = buffer;
        }

        public string ClientThumbprint
        {
            get { return clientThumbprint; }
        }

        public DateTimeOffset? LastSuccessfulConnectionAttempt { get; set; }
        public DateTimeOffset? LastFailedConnectionAttempt { get; set; }
        public Exception LastError { get; set; }
        public string StatusMessage { get; set; }
        public ClientBuffer Buffer { get { return this.buffer; } }
    }
}

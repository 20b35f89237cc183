namespace Pipefish.Transport.SecureTcp
{
    using System;

    /// <summary>
    /// An immutable snapshot of one connection, built once and never changed.
    /// </summary>
    public class ConnectionStatus
    {
        private readonly string summary;
        private readonly string description;
        private readonly string diagnostics;
        /// <summary>
        /// On the server this counts both queued messages and a handed-out batch not yet released.
        /// </summary>
        private readonly int bufferedMessageCount;
        private readonly int countExpiredSinceLastSuccessfulConnection;
        /// <summary>
        /// Null until some attempt has succeeded. Callers wait on this becoming non-null.
        /// </summary>
        private readonly DateTimeOffset? lastSuccessfulConnectionAttempt;
        private readonly DateTimeOffset? lastFailedConnectionAttempt;
        /// <summary>
        /// Null when no error has been recorded.
        /// </summary>
        private readonly Exception lastError;

        public ConnectionStatus(
            string summary,
            string description,
            string diagnostics,
            int bufferedMessageCount,
            int countExpiredSinceLastSuccessfulConnection,
            DateTimeOffset? lastSuccessfulConnectionAttempt,
            DateTimeOffset? lastFailedConnectionAttempt,
            Exception lastError)
        {
            this.summary = summary;
            this.description = description;
            this.diagnostics = diagnostics;
            this.bufferedMessageCount = bufferedMessageCount;
            this.countExpiredSinceLastSuccessfulConnection = countExpiredSinceLastSuccessfulConnection;
            this.lastSuccessfulConnectionAttempt = lastSuccessfulConnectionAttempt;
            this.lastFailedConnectionAttempt = lastFailedConnectionAttempt;
            this.lastError = lastError;
        }

        public string Summary
        {
            get { return summary; }
        }

        public string Description
        {
            get { return description; }
        }

        public string Diagnostics
        {
            get { return diagnostics; }
        }

        public int BufferedMessageCount
        {
            get { return bufferedMessageCount; }
        }

        /// <summary>
        /// ClientBuffer resets this count to zero whenever a delivered batch is released.
        /// </summary>
        public int CountExpiredSinceLastSuccessfulConnection
        {
            get { return countExpiredSinceLastSuccessfulConnection; }
        }

        public DateTimeOffset? LastSuccessfulConnectionAttempt
        {
            get { return lastSuccessfulConnectionAttempt; }
        }

        public DateTimeOffset? LastFailedConnectionAttempt
        {
            get { return lastFailedConnectionAttempt; }
        }

        public Exception LastError
        {
            get { return lastError; }
        }
    }
}

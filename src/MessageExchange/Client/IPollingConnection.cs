/*
 * Contract for reading and replacing the sequence of intervals a client connection polls with.
 */
namespace Pipefish.Transport.SecureTcp.MessageExchange.Client
{
    using System;
    using System.Collections.Generic;

    public interface IPollingConnection
    {
        void SetPollingSequence(IList<TimeSpan> pollingSequence);

        IList<TimeSpan> GetPollingSequence();
    }
}

/*
 * Builds the two-store fixture for the message-exchange tests. B's server distributor registers A
 * with an expected thumbprint and, unless told otherwise, is served by a live server. A's client
 * distributor maps A to B with the client certificate and the given polling sequence. Note is the
 * message body the tests send.
 */
using System;
using System.Collections.Generic;
using Pipefish.Core;
using Pipefish.Transport.SecureTcp.MessageExchange.Client;
using Pipefish.Transport.SecureTcp.MessageExchange.Server;
using Pipefish.Transport.SecureTcp.Routing;
using Pipefish.Transport.SecureTcp.Server;

namespace Pipefish.Transport.SecureTcp.Tests
{
    public class Note : IMessage
    {
        public string Text { get; set; }
    }

    /// <summary>
    ///   Space "A" polls space "B" through a client distributor; space "B" serves "A" through a server distributor.
    /// </summary>
    internal sealed class TwoSpaces : IDisposable
    {
        public readonly InMemoryMessageStore StoreA = new InMemoryMessageStore();
        public readonly InMemoryMessageStore StoreB = new InMemoryMessageStore();
        public readonly SecureTcpServerDistributor ServerB;
        public readonly SecureTcpClientDistributor ClientA;
        public readonly IPollingConnection Connection;
        private readonly SecureTcpServer server;

        /// <summary>
        /// endpointThumbprint replaces the thumbprint B expects from A. With serve false, root
        /// points at a port this class never listens on, so the client's exchanges cannot connect.
        /// </summary>
        public TwoSpaces(IList<TimeSpan> pollingSequence, string endpointThumbprint = null, bool serve = true)
        {
            ServerB = new SecureTcpServerDistributor(StoreB);
            ServerB.AddEndpoint("A", endpointThumbprint ?? TestHost.ClientCertificate.Thumbprint);

            Uri root = new Uri("https://localhost:" + TestHost.FreePort() + "/");
            if (serve)
            {
                var router = new Router();
                new MessageExchangeModule(ServerB).AddRoutes(router);
                server = TestHost.StartServer(router.BuildClientHandler(), out root);
            }

            ClientA = new SecureTcpClientDistributor(StoreA);
            // The returned IPollingConnection is kept so tests can read and change the polling
            // sequence.
            Connection = ClientA.AddEndpointMapping("A", TestHost.ClientCertificate, "B", TestHost.ServerCertificate.Thumbprint, root, pollingSequence);
        }

        /// <summary>
        /// The from and to names become ActorId's second argument; tests pass "A" or "B" so
        /// messages move between the two stores.
        /// </summary>
        public static Message CreateNote(string from, string to, string text)
        {
            return new Message(new ActorId("sender", from), new ActorId("receiver", to), new Note { Text = text });
        }

        /// <summary>
        /// The Try result is ignored; callers read the status only for the mapping this class
        /// always creates.
        /// </summary>
        public ConnectionStatus ClientStatus()
        {
            ConnectionStatus status;
            ClientA.TryGetConnectionStatus("B", out status);
            return status;
        }

        public ConnectionStatus ServerStatus()
        {
            ConnectionStatus status;
            ServerB.TryGetConnectionStatus("A", out status);
            return status;
        }

        public void Dispose()
        {
            ClientA.Dispose();
            ServerB.Dispose();
            // server stays null when the constructor ran with serve false.
            if (server != null)
                server.Dispose();
        }
    }
}

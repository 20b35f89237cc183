using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Pipefish.Core;
using Pipefish.Streaming;
using Pipefish.Transport.SecureTcp.MessageExchange.Client;
using Pipefish.Transport.SecureTcp.MessageExchange.Server;
using Pipefish.Transport.SecureTcp.Routing;
using Pipefish.Transport.SecureTcp.Server;
using Pipefish.Transport.SecureTcp.Streaming.Server;

namespace Pipefish.Transport.SecureTcp.Example
{
    public class Greeting : IMessage
    {
        public string Text { get; set; }
    }

    /// <summary>
    ///   Space "A" sends each argument as a message to space "B" over the secure TCP transport, then streams them.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Exit codes: 2 when no message is given, 1 when not every message reached B within 30
        /// seconds, 0 otherwise.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- MESSAGE [MESSAGE ...]");
                return 2;
            }

            var serverCertificate = CreateCertificate("B");
            var clientCertificate = CreateCertificate("A");
            // Port 0 lets the OS pick a free loopback port. The listener is stopped so the server
            // below can bind that same port.
            var port = FreePort();
            var storeA = new InMemoryMessageStore();
            var storeB = new InMemoryMessageStore();
            var streamStore = new InMemoryStreamStore();

            using (var serverDistributor = new SecureTcpServerDistributor(storeB))
            {
                // B's server accepts exchanges for space "A" only from a client presenting this
                // thumbprint. The tests show that without the endpoint the exchange is refused
                // with BadRequest.
                serverDistributor.AddEndpoint("A", clientCertificate.Thumbprint);
                var router = new Router();
                new MessageExchangeModule(serverDistributor).AddRoutes(router);
                new StreamingModule(streamStore).AddRoutes(router);
                // Any other certificate is refused with a reason naming its thumbprint. That
                // reason is what later shows up in the server's connection status.
                ClientCertificateValidation validation = (endPoint, provided) => provided.Thumbprint == clientCertificate.Thumbprint
                    ? AuthorizationResult.Authorized
                    : AuthorizationResult.Failed("Unknown client certificate " + provided.Thumbprint);

                using (var server = new SecureTcpServer(new IPEndPoint(IPAddress.Loopback, port), serverCertificate, validation, router.BuildClientHandler()))
                using (var clientDistributor = new SecureTcpClientDistributor(storeA))
                {
                    server.Start();
                    clientDistributor.AddEndpointMapping("A", clientCertificate, "B", serverCertificate.Thumbprint, new Uri("https://localhost:" + port + "/"));

                    foreach (var text in args)
                    {
                        // Addressed to space B, so A's client distributor collects these from
                        // storeA and sends them.
                        storeA.Store(new Message(new ActorId("sender", "A"), new ActorId("receiver", "B"), new Greeting { Text = text }));
                    }

                    var watch = Stopwatch.StartNew();
                    ConnectionStatus clientStatus, serverStatus;
                    // Waits until every message has arrived and both sides have recorded a
                    // successful attempt, or until 30 seconds pass. On timeout it carries on, and
                    // the count check at the end reports the shortfall.
                    while (!(storeB.GetMessages("B").Count == args.Length &&
                             clientDistributor.TryGetConnectionStatus("B", out clientStatus) && clientStatus.LastSuccessfulConnectionAttempt != null &&
                             serverDistributor.TryGetConnectionStatus("A", out serverStatus) && serverStatus.LastSuccessfulConnectionAttempt != null) &&
                           watch.Elapsed < TimeSpan.FromSeconds(30))
                    {
                        Thread.Sleep(50);
                    }

                    foreach (var message in storeB.GetMessages("B"))
                    {
                        Console.WriteLine("B received from {0}: {1}", message.From, ((Greeting)message.Body).Text);
                    }

                    // The status is printed even after a timeout, so the description explains a
                    // failed run.
                    clientDistributor.TryGetConnectionStatus("B", out clientStatus);
                    Console.WriteLine("A's connection to B: " + clientStatus.Description);
                    serverDistributor.TryGetConnectionStatus("A", out serverStatus);
                    Console.WriteLine("B's connection from A: " + serverStatus.Description);

                    // The length is a byte count, not a character count. For example, "héllo" is 5
                    // characters but 6 UTF-8 bytes.
                    var content = Encoding.UTF8.GetBytes(string.Join(" ", args));
                    var receipt = clientDistributor.GetStreamClient("B").Send(stream => stream.Write(content, 0, content.Length), content.Length);
                    Console.WriteLine("Streamed {0} bytes to B: receipt {1}, length {2}", content.Length, receipt.StreamId, receipt.Length);

                    return storeB.GetMessages("B").Count == args.Length ? 0 : 1;
                }
            }
        }

        /// <summary>
        /// The certificate is valid from a day ago to a day ahead, so clock differences under a day
        /// do not reject it.
        /// </summary>
        private static X509Certificate2 CreateCertificate(string name)
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
                {
                    // Reloading from PFX gives a certificate holding its own copy of the private
                    // key. That copy outlives the disposed RSA key and the disposed temporary
                    // certificate.
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

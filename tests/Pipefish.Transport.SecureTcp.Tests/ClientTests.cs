/*
 * Tests SecureTcpClient against a live SecureTcpServer, which TestHost starts for each test
 * instance, and against one raw SslStream peer that allows only TLS 1.2. The constructor registers
 * a /swap route that reads a JSON Point and answers with its coordinates exchanged, and Dispose
 * stops the server after each test. The tests check a JSON round trip and that the client reaches
 * a TLS 1.2-only server. They also check that a mismatched server thumbprint ends in a
 * PipefishException giving the reason, while the thumbprint actually seen goes to the log
 * callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;
using Pipefish.Transport.SecureTcp.Client;
using Pipefish.Transport.SecureTcp.Routing;
using Pipefish.Transport.SecureTcp.Server;
using Pipefish.Util;
using Xunit;

namespace Pipefish.Transport.SecureTcp.Tests
{
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// Payload serialized in both directions; its properties are public and settable so JSON
        /// deserialization can fill them.
        /// </summary>
        public class Point
        {
            public int X { get; set; }
            public int Y { get; set; }
        }

        private readonly SecureTcpServer server;
        private readonly Uri root;

        public ClientTests()
        {
            var router = new Router();
            // The handler parses request.Content as JSON and swaps the fields, so {X=1,Y=2} comes
            // back as {X=2,Y=1}.
            router.Add(Method.Post, "/swap", (request, parameters, response) =>
            {
                var point = Json.Deserialize<Point>(new StreamReader(request.Content));
                response.SendJson(new Point { X = point.Y, Y = point.X });
            });
            server = TestHost.StartServer(router.BuildClientHandler(), out root);
        }

        public void Dispose()
        {
            server.Dispose();
        }

        [Fact]
        public void JsonRequestIsAnsweredWithJson()
        {
            var request = new SecureTcpRequest(Method.Post, new Uri(root, "swap"), TestHost.ServerCertificate.Thumbprint, new Point { X = 1, Y = 2 });
            // Set inside the response callback and read after Send returns, so the test expects
            // the callback to have run by then.
            Point swapped = null;
            new SecureTcpClient(TestHost.ClientCertificate).Send(request, response =>
            {
                Assert.Equal(StatusCode.OK, response.StatusCode);
                Assert.Equal("application/json", response.Headers.ContentType);
                swapped = response.ReadContentAs<Point>();
            });

            Assert.Equal(2, swapped.X);
            Assert.Equal(1, swapped.Y);
        }

        [Fact]
        public async Task ServerThatRequiresTls12IsReached()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Serves exactly one connection on a background task; the listener stops right after
            // the accept, so no second connection is taken.
            var serving = Task.Run(() =>
            {
                using (var tcp = listener.AcceptTcpClient())
                using (var ssl = new SslStream(tcp.GetStream()))
                {
                    listener.Stop();
                    // Offers only TLS 1.2, requires no client certificate and skips revocation
                    // checks, so the client must be able to negotiate TLS 1.2.
                    ssl.AuthenticateAsServer(TestHost.ServerCertificate, false, SslProtocols.Tls12, false);
                    // The prelude is parsed only to consume it before replying; every parsed value
                    // is discarded.
                    ProtocolParser.ParseRequest(ssl, out _, out _, out _, out _);
                    // Minimal HTTP/1.0 reply whose Content-Length of 2 matches the two-byte body
                    // "ok".
                    var reply = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 2\r\n\r\nok");
                    ssl.Write(reply, 0, reply.Length);
                }
            });
            var request = new SecureTcpRequest(Method.Get, new Uri("https://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/"), TestHost.ServerCertificate.Thumbprint);

            string text;
            Assert.Equal(StatusCode.OK, TestHost.Send(TestHost.ClientCertificate, request, out text));
            Assert.Equal("ok", text);
            // Awaiting the task rethrows any exception raised on the serving side.
            await serving;
        }

        [Fact]
        public void UnexpectedServerThumbprintEndsInPipefishExceptionWithTheReason()
        {
            // The request expects the stranger's thumbprint, but the server presents
            // ServerCertificate, so the client's check fails.
            var request = new SecureTcpRequest(Method.Post, new Uri(root, "swap"), TestHost.StrangerCertificate.Thumbprint, new Point());
            var logged = new List<string>();

            var error = Assert.Throws<PipefishException>(() => new SecureTcpClient(TestHost.ClientCertificate, logged.Add).Send(request, response => { }));

            Assert.Contains("expected to supply a certificate with thumbprint: " + TestHost.StrangerCertificate.Thumbprint, error.Message);
            Assert.Contains(logged, line => line.Contains("Server identified itself with thumbprint " + TestHost.ServerCertificate.Thumbprint));
        }
    }
}

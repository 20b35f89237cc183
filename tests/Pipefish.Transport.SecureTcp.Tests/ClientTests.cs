using System;
using System.Collections.Generic;
using System.IO;
using Pipefish.Transport.SecureTcp.Client;
using Pipefish.Transport.SecureTcp.Routing;
using Pipefish.Transport.SecureTcp.Server;
using Pipefish.Util;
using Xunit;

namespace Pipefish.Transport.SecureTcp.Tests
{
    public class ClientTests : IDisposable
    {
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
        public void UnexpectedServerThumbprintEndsInPipefishExceptionWithTheReason()
        {
            var request = new SecureTcpRequest(Method.Post, new Uri(root, "swap"), TestHost.StrangerCertificate.Thumbprint, new Point());
            var logged = new List<string>();

            var error = Assert.Throws<PipefishException>(() => new SecureTcpClient(TestHost.ClientCertificate, logged.Add).Send(request, response => { }));

            Assert.Contains("expected to supply a certificate with thumbprint: " + TestHost.StrangerCertificate.Thumbprint, error.Message);
            Assert.Contains(logged, line => line.Contains("Server identified itself with thumbprint " + TestHost.ServerCertificate.Thumbprint));
        }
    }
}

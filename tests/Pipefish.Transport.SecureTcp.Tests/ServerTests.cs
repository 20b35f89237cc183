/*
 * Tests SecureTcpServer with routing. The constructor registers a plain text route, a route open
 * to unauthorized clients, an echo of the posted body and two throwing handlers, plus an error
 * handler that recovers only from InvalidOperationException. Most requests go through
 * TestHost.Send with the client or stranger certificate, while one test speaks HTTP/1.0 over a raw
 * SslStream limited to TLS 1.2. Assertions cover status codes and bodies for routed, missing,
 * unauthorized, failing and malformed requests.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Pipefish.Transport.SecureTcp.Client;
using Pipefish.Transport.SecureTcp.Routing;
using Pipefish.Transport.SecureTcp.Server;
using Xunit;

namespace Pipefish.Transport.SecureTcp.Tests
{
    public class ServerTests : IDisposable
    {
        private readonly SecureTcpServer server;
        private readonly Uri root;

        public ServerTests()
        {
            var router = new Router();
            router.Add(Method.Get, "/hello", (request, parameters, response) => response.SendText("hello"));
            // allowUnauthorized lets a client whose certificate the authorizer rejects still reach
            // this route.
            router.Add(Method.Get, "/open", (request, parameters, response) => response.SendText("open"), allowUnauthorized: true);
            router.Add(Method.Post, "/echo", (request, parameters, response) => response.SendText(new StreamReader(request.Content).ReadToEnd()));
            router.Add(Method.Get, "/fail", (request, parameters, response) => { throw new Exception("broken"); });
            router.Add(Method.Get, "/handled", (request, parameters, response) => { throw new InvalidOperationException("handled"); });
            // NotHandled leaves the exception to the server, which the tests expect to answer
            // InternalServerError. ExceptionHandled keeps the BadRequest response written here.
            router.ErrorHandler = (request, exception, response) =>
            {
                if (!(exception is InvalidOperationException))
                    return Intervention.NotHandled;

                response.SendText("recovered from " + exception.Message, StatusCode.BadRequest);
                return Intervention.ExceptionHandled;
            };
            server = TestHost.StartServer(router.BuildClientHandler(), out root);
        }

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// Sends a GET with the client certificate, expecting the server's thumbprint, and returns
        /// the status with the body text.
        /// </summary>
        private StatusCode Get(string path, out string text)
        {
            return TestHost.Send(TestHost.ClientCertificate, new SecureTcpRequest(Method.Get, new Uri(root, path), TestHost.ServerCertificate.Thumbprint), out text);
        }

        [Fact]
        public void RoutedGetAndPostWithBodyAreAnswered()
        {
            string text;
            Assert.Equal(StatusCode.OK, Get("hello", out text));
            Assert.Equal("hello", text);

            var post = new SecureTcpRequest(Method.Post, new Uri(root, "echo"), TestHost.ServerCertificate.Thumbprint, "posted body");
            Assert.Equal(StatusCode.OK, TestHost.Send(TestHost.ClientCertificate, post, out text));
            Assert.Equal("posted body", text);
        }

        [Fact]
        public void ClientOfferingOnlyTls12IsServed()
        {
            using (var tcp = new TcpClient(root.Host, root.Port))
            using (var ssl = new SslStream(tcp.GetStream(), false, (sender, certificate, chain, errors) => true))
            {
                // Offers only TLS 1.2 and presents ClientCertificate so TestHost's authorizer
                // admits the connection.
                ssl.AuthenticateAsClient(root.Host, new X509CertificateCollection { TestHost.ClientCertificate }, SslProtocols.Tls12, false);
                var request = Encoding.ASCII.GetBytes("GET /hello HTTP/1.0\r\n\r\n");
                ssl.Write(request, 0, request.Length);
                // Reads to the end of the stream; ending in a blank line followed by "hello" shows
                // both headers and body arrived.
                Assert.EndsWith("\r\n\r\nhello", new StreamReader(ssl).ReadToEnd());
            }
        }

        [Fact]
        public void UnknownPathGetsNotFound()
        {
            string text;
            Assert.Equal(StatusCode.NotFound, Get("missing", out text));
        }

        [Fact]
        public void RefusedClientIsUnauthorizedUnlessTheRouteAllowsIt()
        {
            string text;
            var hello = new SecureTcpRequest(Method.Get, new Uri(root, "hello"), TestHost.ServerCertificate.Thumbprint);
            // TestHost's authorizer rejects the stranger certificate, so the protected route
            // answers Unauthorized.
            Assert.Equal(StatusCode.Unauthorized, TestHost.Send(TestHost.StrangerCertificate, hello, out text));

            var open = new SecureTcpRequest(Method.Get, new Uri(root, "open"), TestHost.ServerCertificate.Thumbprint);
            Assert.Equal(StatusCode.OK, TestHost.Send(TestHost.StrangerCertificate, open, out text));
            Assert.Equal("open", text);
        }

        [Fact]
        public void HandlerExceptionIsInternalServerErrorUnlessTheErrorHandlerHandlesIt()
        {
            string text;
            Assert.Equal(StatusCode.InternalServerError, Get("fail", out text));

            Assert.Equal(StatusCode.BadRequest, Get("handled", out text));
            Assert.Equal("recovered from handled", text);
        }

        [Fact]
        public void MalformedRequestIsBadRequestWithTheReason()
        {
            var request = new SecureTcpRequest(Method.Get, new Uri(root, "hello"), TestHost.ServerCertificate.Thumbprint);
            // The server's parser refuses the underscore in this header name and sends the reason
            // back as the body text.
            request.Headers["Bad_Name"] = "value";

            string text;
            Assert.Equal(StatusCode.BadRequest, TestHost.Send(TestHost.ClientCertificate, request, out text));
            Assert.Equal("Header name is malformed", text);
        }
    }
}

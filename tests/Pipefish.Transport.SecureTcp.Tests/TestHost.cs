/*
 * Shared fixtures: three self-signed certificates created once per run, a free loopback port
 * finder, a server starter whose authorizer admits only the client certificate, a synchronous send
 * returning status and body text, and a polling wait.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Pipefish.Transport.SecureTcp.Client;
using Pipefish.Transport.SecureTcp.Server;
using Xunit;

namespace Pipefish.Transport.SecureTcp.Tests
{
    internal static class TestHost
    {
        public static readonly X509Certificate2 ServerCertificate = CreateCertificate("server");
        public static readonly X509Certificate2 ClientCertificate = CreateCertificate("client");
        public static readonly X509Certificate2 StrangerCertificate = CreateCertificate("stranger");

        /// <summary>
        /// Creates a 2048-bit RSA, SHA-256 certificate valid from a day ago to a day ahead. The PFX
        /// round trip yields a new certificate that carries the private key after the temporary key
        /// and certificate are disposed.
        /// </summary>
        private static X509Certificate2 CreateCertificate(string name)
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
                {
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free port, which is read and released for the caller
        /// to bind.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        ///   Starts a server on 127.0.0.1 that authorizes only <see cref="ClientCertificate"/>.
        /// </summary>
        public static SecureTcpServer StartServer(ClientHandler handler, out Uri root)
        {
            var port = FreePort();
            var server = new SecureTcpServer(
                new IPEndPoint(IPAddress.Loopback, port),
                ServerCertificate,
                (endPoint, provided) => provided.Thumbprint == ClientCertificate.Thumbprint
                    ? AuthorizationResult.Authorized
                    : AuthorizationResult.Failed("unknown client"),
                handler);
            server.Start();
            root = new Uri("https://localhost:" + port + "/");
            return server;
        }

        public static StatusCode Send(X509Certificate2 clientCertificate, SecureTcpRequest request, out string text)
        {
            // Lambdas cannot capture out parameters, so the callback fills locals that are copied
            // to the out value after Send.
            var status = default(StatusCode);
            string content = null;
            new SecureTcpClient(clientCertificate).Send(request, response =>
            {
                status = response.StatusCode;
                content = response.ReadContentAsText();
            });
            text = content;
            return status;
        }

        /// <summary>
        /// Checks the condition every 50 ms and fails the test through Assert once the limit
        /// passes, 10 seconds by default.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, double seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "The condition was not met in time.");
                Thread.Sleep(50);
            }
        }
    }
}

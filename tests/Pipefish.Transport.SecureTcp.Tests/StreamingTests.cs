/*
 * Tests StreamingModule routes on a live server backed by an InMemoryStreamStore. A StreamClient
 * upload must produce a receipt whose id and length match what the store holds. The receipt's
 * declared Content-Length must equal its body's byte count, and a PUT with no content length is
 * refused with the reason.
 */
using System;
using System.Text;
using Pipefish.Streaming;
using Pipefish.Transport.SecureTcp.Client;
using Pipefish.Transport.SecureTcp.Routing;
using Pipefish.Transport.SecureTcp.Server;
using Pipefish.Transport.SecureTcp.Streaming.Client;
using Pipefish.Transport.SecureTcp.Streaming.Server;
using Xunit;

namespace Pipefish.Transport.SecureTcp.Tests
{
    public class StreamingTests : IDisposable
    {
        private readonly InMemoryStreamStore streamStore = new InMemoryStreamStore();
        private readonly SecureTcpServer server;
        private readonly Uri root;

        public StreamingTests()
        {
            var router = new Router();
            new StreamingModule(streamStore).AddRoutes(router);
            server = TestHost.StartServer(router.BuildClientHandler(), out root);
        }

        public void Dispose()
        {
            server.Dispose();
        }

        [Fact]
        public void StreamedBytesReachTheStreamStore()
        {
            // 100000 'x' characters plus "end" give 100003 bytes; the trailing marker makes any
            // lost tail fail the equality check.
            var content = Encoding.UTF8.GetBytes(new string('x', 100000) + "end");
            var client = new StreamClient(root, TestHost.ClientCertificate, TestHost.ServerCertificate.Thumbprint);

            // The callback writes the bytes, and the length is declared separately as the second
            // argument.
            var receipt = client.Send(stream => stream.Write(content, 0, content.Length), content.Length);

            Assert.Equal(content.Length, receipt.Length);
            Assert.Equal(content, streamStore.Read(receipt.StreamId));
        }

        [Fact]
        public void ReceiptIsExactlyTheDeclaredContentLength()
        {
            var request = new SecureTcpRequest(Method.Put, new Uri(root, "stream/v1"), TestHost.ServerCertificate.Thumbprint, "some bytes");

            new SecureTcpClient(TestHost.ClientCertificate).Send(request, response =>
                Assert.Equal(response.Headers.ContentLength, Encoding.UTF8.GetByteCount(response.ReadContentAsText())));
        }

        [Fact]
        public void StreamWithoutContentLengthIsBadRequest()
        {
            // The callback writes nothing and no length is supplied, so the server is expected to
            // answer BadRequest naming the missing length.
            var request = new SecureTcpRequest(Method.Put, new Uri(root, "stream/v1"), TestHost.ServerCertificate.Thumbprint, stream => { });

            string text;
            Assert.Equal(StatusCode.BadRequest, TestHost.Send(TestHost.ClientCertificate, request, out text));
            Assert.Equal("No content length was specified", text);
        }
    }
}

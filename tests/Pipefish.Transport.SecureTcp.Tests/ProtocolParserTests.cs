/*
 * Unit tests for ProtocolParser.ParseRequest reading from in-memory streams. A well-formed prelude
 * is split into method, URI, protocol and headers, and each kind of malformed prelude fails with a
 * ProtocolViolationException carrying a specific message. An oversized header block is rejected
 * before the whole stream is read.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace Pipefish.Transport.SecureTcp.Tests
{
    public class ProtocolParserTests
    {
        /// <summary>
        /// Encodes the prelude as UTF-8 in a MemoryStream so each case can be written as one
        /// string.
        /// </summary>
        private static void Parse(string prelude, out Method method, out Uri uri, out RequestHeaders headers, out string protocol)
        {
            ProtocolParser.ParseRequest(new MemoryStream(Encoding.UTF8.GetBytes(prelude)), out method, out uri, out headers, out protocol);
        }

        [Fact]
        public void WellFormedRequestIsParsed()
        {
            Method method;
            Uri uri;
            RequestHeaders headers;
            string protocol;
            // The protocol token is returned as given: OCTO/1.0 is accepted here, while HTTP/2.0
            // is refused below.
            Parse("PUT /stream/v1 OCTO/1.0\r\nContent-Length: 12\r\nContent-Type: text/plain\r\n\r\n", out method, out uri, out headers, out protocol);

            Assert.Equal(Method.Put, method);
            Assert.Equal("/stream/v1", uri.ToString());
            Assert.Equal("OCTO/1.0", protocol);
            Assert.Equal(12, headers.ContentLength);
            Assert.Equal("text/plain", headers.ContentType);
        }

        /// <summary>
        /// The duplicate case shows header names are compared without regard to case ("Host" and
        /// "host"). The last case lacks the blank line that ends the header block.
        /// </summary>
        [Theory]
        [InlineData("GET / HTTP/1.0\r\nNo-Separator\r\n\r\n", "Header is malformed")]
        [InlineData("GET / HTTP/1.0\r\nBad Name: x\r\n\r\n", "Header name is malformed")]
        [InlineData("GET / HTTP/1.0\r\nHost: a\r\nhost: b\r\n\r\n", "Header already specified")]
        [InlineData("GET /\r\n\r\n", "Request line should have three parts")]
        [InlineData("FETCH / HTTP/1.0\r\n\r\n", "Unrecognised method")]
        [InlineData("GET / HTTP/2.0\r\n\r\n", "Unsupported protocol")]
        [InlineData("GET / HTTP/1.0\r\n", "Request syntax was invalid")]
        public void InvalidRequestIsRefused(string prelude, string reason)
        {
            Method method;
            Uri uri;
            RequestHeaders headers;
            string protocol;
            var error = Assert.Throws<ProtocolViolationException>(() => Parse(prelude, out method, out uri, out headers, out protocol));
            Assert.Equal(reason, error.Message);
        }

        [Fact]
        public void EndlessHeaderBlockIsRefusedBeforeItIsAllRead()
        {
            // A single header line of about a mebibyte with no line ending.
            var stream = new MemoryStream(Encoding.ASCII.GetBytes("GET / HTTP/1.0\r\nHost: " + new string('a', 1024 * 1024)));

            var error = Assert.Throws<ProtocolViolationException>(() => ProtocolParser.ParseRequest(stream, out _, out _, out _, out _));

            Assert.Equal("Header block is too long", error.Message);
            // A position short of the length shows the parser stopped reading before the end of
            // the input.
            Assert.True(stream.Position < stream.Length);
        }
    }
}

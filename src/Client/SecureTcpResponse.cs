/*
 * Holds a parsed client response (status code, status text, headers and a body stream) and adds
 * extension methods that read that body as UTF-8 text or as a JSON-deserialized object. The
 * constructor rejects null text, headers or stream, so readers can use them without further
 * checks.
 */
using System;
using System.IO;
using System.Text;
using Pipefish.Util;

namespace Pipefish.Transport.SecureTcp.Client
{
    public class SecureTcpResponse
    {
        private readonly StatusCode statusCode;
        private readonly string statusText;
        private readonly ResponseHeaders headers;
        private Stream responseStream;

        public SecureTcpResponse(StatusCode statusCode, string statusText, ResponseHeaders headers, Stream responseStream)
        {
            if (statusText == null) throw new ArgumentNullException("statusText");
            if (headers == null) throw new ArgumentNullException("headers");
            if (responseStream == null) throw new ArgumentNullException("responseStream");

            this.statusCode = statusCode;
            this.statusText = statusText;
            this.headers = headers;
            this.responseStream = responseStream;
        }

        public StatusCode StatusCode
        {
            get { return statusCode; }
        }

        public string StatusText
        {
            get { return statusText; }
        }

        public ResponseHeaders Headers
        {
            get { return headers; }
        }

        public Stream Content
        {
            get { return responseStream; }
        }
    }

    public static class SecureTcpResponseExtensions
    {
        public static string ReadContentAsText(this SecureTcpResponse response)
        {
            if (response == null) throw new ArgumentNullException("response");
            var copy = new MemoryStream();
            // Buffers everything from the stream's current position to its end before decoding, so
            // the body is consumed; a later read sees only whatever remains.
            response.Content.CopyTo(copy);
            return Encoding.UTF8.GetString(copy.ToArray());
        }

        public static TResource ReadContentAs<TResource>(this SecureTcpResponse response)
        {
            if (response == null) throw new ArgumentNullException("response");
            // Deserializes straight from the stream through a StreamReader, which decodes UTF-8 by
            // default; like the text reader, it consumes the body.
            return Json.Deserialize<TResource>(new StreamReader(response.Content));
        }
    }
}

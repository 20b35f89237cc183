/*
 * Describes one outgoing request for the secure TCP client: its method, target URI, a check for
 * the server's certificate, its headers, and its body as a callback that writes into a stream. The
 * convenience constructors turn a thumbprint into a validation delegate and turn bytes, text, an
 * object or nothing into a stream. They then chain down to the stream or callback constructors,
 * which are the only ones that set the fields. Content-Type is assigned in constructor bodies,
 * which run after the chained constructor has already created the headers.
 */
using System;
using System.IO;
using Pipefish.Util;

namespace Pipefish.Transport.SecureTcp.Client
{
    public class SecureTcpRequest
    {
        private readonly Method method;
        private readonly Uri uri;
        private readonly ServerCertificateValidation validation;
        private readonly Action<Stream> content;
        private readonly RequestHeaders headers;

        public SecureTcpRequest(Method method, Uri uri, string serverThumbprint, Stream content)
            : this(method, uri, CreateValidation(serverThumbprint), content)
        { }

        public SecureTcpRequest(Method method, Uri uri, ServerCertificateValidation validation, Stream content)
        {
            if (uri == null) throw new ArgumentNullException("uri");
            if (validation == null) throw new ArgumentNullException("validation");
            if (content == null) throw new ArgumentNullException("content");

            this.method = method;
            this.uri = uri;
            this.validation = validation;
            // Wraps the stream in a callback that rewinds a seekable, non-empty stream before
            // copying, so each call writes the whole body rather than what an earlier copy left
            // behind. A stream that cannot seek is copied from wherever it currently stands.
            this.content = s =>
                {
                    if(content.CanSeek && content.Length != 0 && content.Position != 0)
                        content.Position = 0;
                    content.CopyTo(s);
                };
            this.headers = new RequestHeaders();
            // Content-Length can be known only for a seekable stream. An empty one, such as the
            // zero-length array from the thumbprint-only constructor, gets no Content-Length
            // header at all.
            if(content.CanSeek && content.Length != 0)
                this.headers.ContentLength = content.Length;
        }

        public SecureTcpRequest(Method method, Uri uri, ServerCertificateValidation validation, Action<Stream> content)
        {
            if (uri == null) throw new ArgumentNullException("uri");
            if (validation == null) throw new ArgumentNullException("validation");
            if (content == null) throw new ArgumentNullException("content");

            this.method = method;
            this.uri = uri;
            this.validation = validation;
            this.content = content;
            // No Content-Length is set, because the size of the callback's output is unknown until
            // it runs.
            this.headers = new RequestHeaders();
        }

        public SecureTcpRequest(Method method, Uri uri, string serverThumbprint, byte[] contentBytes)
            : this(method, uri, serverThumbprint, new MemoryStream(contentBytes))
        { }

        public SecureTcpRequest(Method method, Uri uri, string serverThumbprint, string contentText)
            : this(method, uri, serverThumbprint, System.Text.Encoding.UTF8.GetBytes(contentText))
        {
            // Runs after the byte-array chain has created the headers and set Content-Length; for
            // example, "hi" becomes 2 UTF-8 bytes and gives a Content-Length of 2.
            this.headers.ContentType = "text/plain";
        }

        public SecureTcpRequest(Method method, Uri uri, string serverThumbprint)
            : this(method, uri, serverThumbprint, new byte[0])
        { }

        public SecureTcpRequest(Method method, Uri uri, string serverThumbprint, object contentJson)
            : this(method, uri, serverThumbprint, Json.Serialize(contentJson))
        {
            // The object is serialized to a string and sent through the text constructor. This
            // body runs last, so application/json replaces the text/plain that the text
            // constructor set.
            this.headers.ContentType = "application/json";
        }

        public SecureTcpRequest(Method method, Uri uri, string serverThumbprint, Action<Stream> content)
            : this(method, uri, CreateValidation(serverThumbprint), content)
        {
            // Marks callback content as JSON without inspecting what the callback writes.
            this.headers.ContentType = "application/json";
        }

        public Method Method
        {
            get { return method; }
        }

        public Uri Uri
        {
            get { return uri; }
        }

        public ServerCertificateValidation CertificateValidation
        {
            get { return validation; }
        }

        public RequestHeaders Headers
        {
            get { return headers; }
        }

        public Action<Stream> Content
        {
            get { return content; }
        }

        private static ServerCertificateValidation CreateValidation(string expectedThumbprint)
        {
            // The returned delegate accepts the server certificate only when its thumbprint equals
            // the expected string exactly, using ordinary case-sensitive string equality. Any
            // mismatch is logged with both thumbprints and returned as a failed result carrying
            // the same text.
            return provided =>
                {
                    if(provided.Thumbprint == expectedThumbprint)
                    {
                        Diagnostics.Log.Debug("Server certificate is valid.");
                        return AuthorizationResult.Authorized;
                    }
                    var reason = "The remote machine was expected to supply a certificate with thumbprint: " + expectedThumbprint + "; instead the machine provided: " + provided.Thumbprint + ".";
                    Diagnostics.Log.Error(null, reason);
                    return AuthorizationResult.Failed(reason);
                };
        }        
    }
}

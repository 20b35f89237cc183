/*
 * Uploads a stream to a remote server's streaming endpoint through the secure TCP client,
 * authenticating with a client certificate and expecting the given server thumbprint. Send issues
 * one PUT with the caller's writer as the body and the stated length, and turns the server's JSON
 * reply into a StreamReceipt.
 */
namespace Pipefish.Transport.SecureTcp.Streaming.Client
{
    using System;
    using System.IO;
    using System.Security.Cryptography.X509Certificates;
    using Pipefish.Streaming;
    using Pipefish.Transport.SecureTcp.Client;
    using Pipefish.Util;

    public class StreamClient : IStreamClient
    {
        private readonly Uri remoteApiRoot;
        private readonly X509Certificate2 clientCertificate;
        private readonly string remoteServerThumbprint;

        public StreamClient(Uri remoteApiRoot, X509Certificate2 clientCertificate, string remoteServerThumbprint)
        {
            this.remoteApiRoot = remoteApiRoot;
            this.clientCertificate = clientCertificate;
            this.remoteServerThumbprint = remoteServerThumbprint;
        }

        public bool IsStreamingSupported()
        {
            return true;
        }

        public StreamReceipt Send(Action<Stream> streamWriter, long contentLength)
        {
            // The path is appended with no separator, so a root path ending in /api/ gives
            // /api/stream/v1, while /api gives /apistream/v1.
            var requestUri = new Uri(string.Concat(this.remoteApiRoot, "stream/v1"));
            var request = new SecureTcpRequest(Method.Put, requestUri, remoteServerThumbprint, streamWriter);
            request.Headers.ContentType = "application/octet-stream";
            request.Headers["Content-Transfer-Encoding"] = "binary";
            request.Headers.ContentLength = contentLength;
            // Assigned inside the response callback, and returned after client.Send completes.
            StreamReceipt receipt = null;
            var client = new SecureTcpClient(clientCertificate, null);
            client.Send(
                request,
                response =>
                {
                    // Any status other than OK throws, carrying both the status and the response
                    // body text.
                    if (response.StatusCode != StatusCode.OK)
                    {
                        var responseContent = response.ReadContentAsText();
                        throw new PipefishException("The request failed: " + response.StatusCode + Environment.NewLine + responseContent);
                    }

                    var jsonContent = response.ReadContentAsText();
                    try
                    {
                        receipt = Json.Deserialize<StreamReceipt>(jsonContent);
                    }
                    catch (Exception ex)
                    {
                        // Wrapped so the raw JSON appears in the error message, with the parse
                        // error kept as the inner exception.
                        throw new Exception("Failed to deserialize message: " + jsonContent, ex);
                    }
                });

            return receipt;
        }
    }
}

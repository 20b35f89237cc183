/*
 * Serves PUT /stream/v1: a client that is authorized and has a certificate thumbprint uploads a
 * body of declared length, the body is written to the stream store, and the store's receipt is
 * returned as JSON.
 */
namespace Pipefish.Transport.SecureTcp.Streaming.Server
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using Pipefish.Streaming;
    using Pipefish.Transport.SecureTcp.Routing;
    using Pipefish.Transport.SecureTcp.Server;
    using Pipefish.Util;

    public class StreamingModule : IRouteModule
    {
        private readonly IStreamStore streamStore;

        public StreamingModule(IStreamStore streamStore)
        {
            this.streamStore = streamStore;
        }

        public void AddRoutes(Router router)
        {
            router.Add(Method.Put, @"/stream/v1", ReceiveStream);
        }

        private void ReceiveStream(IncomingRequest request, IDictionary<string, string> parameters, OutgoingResponse response)
        {
            // Rejects with 401 unless the request is marked authorized and also carries a
            // non-empty client thumbprint.
            if (!request.IsAuthorized || string.IsNullOrEmpty(request.ClientThumbprint))
            {
                response.Unauthorized();
                return;
            }

            // Without a Content-Length the server exposes an empty content stream, so the upload
            // is refused with 400 instead.
            if (request.Headers.ContentLength == null)
            {
                response.BadRequest("No content length was specified");
                return;
            }

            var receipt = this.streamStore.Write(request.Content, request.Headers.ContentLength.Value);
            var receiptJson = Json.Serialize(receipt);
            response.StatusCode = StatusCode.OK;
            response.Headers.ContentType = "application/json; charset=utf-8";
            // The exact byte count of the JSON, so the server writes the body directly instead of
            // buffering it.
            response.Headers.ContentLength = Encoding.UTF8.GetByteCount(receiptJson);
            response.Send(stream =>
                {
                    // UTF8Encoding(false) writes no byte-order mark, so the bytes sent match the
                    // count already given in Content-Length.
                    var streamWriter = new StreamWriter(stream, new UTF8Encoding(false));
                    streamWriter.Write(receiptJson);
                    streamWriter.Flush();

                    stream.Flush();
                });
        }
    }
}

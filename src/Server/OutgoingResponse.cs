/*
 * Collects a status code, which defaults to OK, and a set of headers, then hands both with a
 * content writer to the SendResponse delegate supplied by the server. Status and headers can be
 * changed freely until Send; the server's delegate accepts only one send per request.
 */
namespace Pipefish.Transport.SecureTcp.Server
{
    using System;
    using System.IO;

    public class OutgoingResponse
    {
        private readonly SendResponse sendResponse;
        private readonly ResponseHeaders headers;

        internal OutgoingResponse(SendResponse sendResponse)
        {
            if (sendResponse == null)
            {
                throw new ArgumentNullException("sendResponse");
            }

            this.sendResponse = sendResponse;
            this.headers = new ResponseHeaders();
            this.StatusCode = StatusCode.OK;
        }

        public StatusCode StatusCode { get; set; }

        public ResponseHeaders Headers
        {
            get { return this.headers; }
        }

        public void Send(Action<Stream> writeContent)
        {
            if (writeContent == null)
            {
                throw new ArgumentNullException("writeContent");
            }

            // Status and headers are read at call time, so changes made after Send have no effect
            // on what was written.
            this.sendResponse(this.StatusCode, this.Headers, writeContent);
        }
    }
}

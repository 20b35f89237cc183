/*
 * Internal writer that OutgoingResponse.Send forwards its status, headers and content to.
 */
namespace Pipefish.Transport.SecureTcp.Server
{
    using System;
    using System.IO;

    internal delegate void SendResponse(StatusCode statusCode, ResponseHeaders headers, Action<Stream> writeContent);
}

/*
 * Convenience senders that encode a string as UTF-8, set Content-Type and an exact Content-Length,
 * and write the bytes in one call; the JSON sender and the 401, 404 and 400 replies are all built
 * on SendText.
 */
namespace Pipefish.Transport.SecureTcp.Server
{
    using System;
    using System.IO;
    using System.Text;
    using Pipefish.Util;

    public static class OutgoingResponseExtensions
    {
        public static void SendText(this OutgoingResponse response, string content, StatusCode statusCode = StatusCode.OK, string contentType = "text/plain")
        {
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }

            if (content == null)
            {
                throw new ArgumentNullException("content");
            }

            response.Headers.ContentType = contentType;
            response.StatusCode = statusCode;
            var messageBytes = Encoding.UTF8.GetBytes(content);
            // The length is the UTF-8 byte count, not the character count; "é" is one character
            // but two bytes. Setting it before Send lets the server write the bytes directly
            // instead of buffering them to measure them.
            response.Headers.ContentLength = messageBytes.Length;
            response.Send(
                (Stream s) =>
                {
                    s.Write(messageBytes, 0, messageBytes.Length);
                });
        }

        public static void SendJson(this OutgoingResponse response, object content, StatusCode statusCode = StatusCode.OK)
        {
            // Serialization runs before SendText's null checks, so a null response is only
            // detected after the content has been serialized.
            response.SendText(Json.Serialize(content), statusCode, "application/json");
        }

        public static void NotFound(this OutgoingResponse response)
        {
            response.SendText("The resource was not found on this server.", StatusCode.NotFound);
        }

        public static void Unauthorized(this OutgoingResponse response)
        {
            response.SendText("You are not authorized to access this resource.", StatusCode.Unauthorized);
        }

        public static void BadRequest(this OutgoingResponse response, string text)
        {
            response.SendText(text, StatusCode.BadRequest);
        }
    }
}

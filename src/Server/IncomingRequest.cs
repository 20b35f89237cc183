/*
 * Immutable view of one request received by the server: client endpoint, method, raw URL, the
 * certificate authorization outcome and thumbprint, headers, and the body stream. The constructor
 * checks no argument for null. IsAuthorized reads through the stored authorization result, so a
 * null result makes that property throw a NullReferenceException.
 */
using System;
using System.IO;
using System.Net;

namespace Pipefish.Transport.SecureTcp.Server
{
    public class IncomingRequest
    {
        private readonly EndPoint clientEndPoint;
        private readonly Method method;
        private readonly Uri rawUrl;
        private readonly AuthorizationResult authorizationResult;
        private readonly string clientThumbprint;
        private readonly RequestHeaders headers;
        private readonly Stream content;

        public IncomingRequest(EndPoint clientEndPoint, Method method, Uri rawUrl, AuthorizationResult authorizationResult, string clientThumbprint, RequestHeaders headers, Stream content)
        {
            this.clientEndPoint = clientEndPoint;
            this.method = method;
            this.rawUrl = rawUrl;
            this.authorizationResult = authorizationResult;
            this.clientThumbprint = clientThumbprint;
            this.headers = headers;
            this.content = content;
        }

        public Method Method
        {
            get { return method; }
        }

        public Uri RawUrl
        {
            get { return rawUrl; }
        }

        public string ClientThumbprint
        {
            get { return clientThumbprint; }
        }

        public RequestHeaders Headers
        {
            get { return headers; }
        }

        public Stream Content
        {
            get { return content; }
        }

        public bool IsAuthorized
        {
            // The router reads this before running any route that does not allow unauthorized
            // access.
            get { return authorizationResult.IsAuthorized; }
        }

        public AuthorizationResult AuthorizationResult
        {
            get { return authorizationResult; }
        }

        public EndPoint ClientEndPoint
        {
            get { return clientEndPoint; }
        }
    }
}

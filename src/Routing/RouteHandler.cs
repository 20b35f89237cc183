/*
 * Handler for a matched route, given the request, route parameters and response.
 */
namespace Pipefish.Transport.SecureTcp.Routing
{
    using System.Collections.Generic;
    using Pipefish.Transport.SecureTcp.Server;

    public delegate void RouteHandler(IncomingRequest request, IDictionary<string, string> parameters, OutgoingResponse response);
}

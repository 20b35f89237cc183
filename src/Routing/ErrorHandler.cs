/*
 * Router callback given the request, the exception it raised, and the response to fill.
 */
namespace Pipefish.Transport.SecureTcp.Routing
{
    using System;
    using Pipefish.Transport.SecureTcp.Server;

    public delegate Intervention ErrorHandler(IncomingRequest request, Exception exception, OutgoingResponse response);
}

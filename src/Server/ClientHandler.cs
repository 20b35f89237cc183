/*
 * Top-level callback SecureTcpServer invokes for each connection's single request.
 */
namespace Pipefish.Transport.SecureTcp.Server
{
    public delegate void ClientHandler(IncomingRequest request, OutgoingResponse response);
}

/*
 * Implemented by modules that register their route handlers on a Router.
 */
namespace Pipefish.Transport.SecureTcp.Routing
{
    public interface IRouteModule
    {
        void AddRoutes(Router router);
    }
}

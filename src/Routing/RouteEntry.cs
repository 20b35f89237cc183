/*
 * An immutable record of one registered route: its method, path, handler, and whether it accepts
 * requests that are not authorized. It validates nothing itself; the router checks the path and
 * handler before creating entries.
 */
namespace Pipefish.Transport.SecureTcp.Routing
{
    internal class RouteEntry
    {
        private readonly Method method;
        private readonly string route;
        private readonly RouteHandler handler;
        private readonly bool allowUnauthorized;

        public RouteEntry(Method method, string route, RouteHandler handler, bool allowUnauthorized)
        {
            this.method = method;
            this.route = route;
            this.handler = handler;
            this.allowUnauthorized = allowUnauthorized;
        }

        public Method Method
        {
            get { return method; }
        }

        public string Route
        {
            get { return route; }
        }

        public RouteHandler Handler
        {
            get { return handler; }
        }

        public bool AllowUnauthorized
        {
            get { return allowUnauthorized; }
        }
    }
}

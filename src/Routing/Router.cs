/*
 * Collects routes and compiles them into a single client handler delegate. Add validates and
 * stores entries, and BuildClientHandler returns a closure that, for each request, finds the entry
 * matching the method and path. Unauthorized requests go to the unauthorized handler unless the
 * entry allows them, and unmatched paths go to the not-found handler. Any exception is passed to
 * the error handler, which decides whether it is swallowed or rethrown. The handler slots are read
 * once when the closure is built, while the route list is read on every request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pipefish.Diagnostics;
using Pipefish.Transport.SecureTcp.Server;

namespace Pipefish.Transport.SecureTcp.Routing
{
    public class Router
    {
        private readonly List<RouteEntry> entries = new List<RouteEntry>();

        public void Add(Method method, string route, RouteHandler handler, bool allowUnauthorized = false)
        {
            if (route == null) throw new ArgumentNullException("route");
            if (handler == null) throw new ArgumentNullException("handler");

            if (route.StartsWith("/") == false)
                throw new ArgumentException("Route strings must start with /");

            Log.DebugFormat("Adding {0} route: {1}", method.ToString().ToUpperInvariant(), route);
            if (allowUnauthorized) Log.Debug("Route allows unauthorized access");

            // Duplicates are not rejected here. A second entry with the same method and a path
            // differing only in case makes FindRoute's SingleOrDefault throw for that path, and
            // the error handler then receives that exception.
            entries.Add(new RouteEntry(method, route, handler, allowUnauthorized));
        }

        public ErrorHandler ErrorHandler { get; set; }
        public RouteHandler NotFoundHandler { get; set; }
        public RouteHandler UnauthorizedHandler { get; set; }

        public Server.ClientHandler BuildClientHandler()
        {
            // The defaults are fixed at this point: the default error handler reports NotHandled
            // so exceptions propagate, and the not-found and unauthorized defaults send the
            // matching responses. Setting these properties after building does not change the
            // returned delegate.
            var errorHandler = this.ErrorHandler ?? ((req, err, resp) => Intervention.NotHandled);
            RouteHandler notFoundHandler = this.NotFoundHandler ?? ((req, parameters, resp) => resp.NotFound());
            RouteHandler unauthorizedHandler = this.UnauthorizedHandler ?? ((req, parameters, resp) => resp.Unauthorized());
            
            return (request, response) =>
                {
                    try
                    {
                        Log.DebugFormat("Routing {0} request for {1}...", request.Method, request.RawUrl);

                        // Nothing fills this dictionary, so every handler receives it empty.
                        var parameters = new Dictionary<string, string>();
                        // An absolute URI contributes only its path, dropping any query. A
                        // relative one is used as written, query included, so "/mx/v1?x=1" matches
                        // no route.
                        var requestPath = request.RawUrl.IsAbsoluteUri ? request.RawUrl.AbsolutePath : request.RawUrl.ToString();
                        var entry = FindRoute(request.Method, requestPath);
                        if (entry != null)
                        {
                            Log.Debug("Found handler.");
                            if (!request.IsAuthorized && !entry.AllowUnauthorized)
                            {
                                Log.DebugFormat("Request is not authorized.");
                                unauthorizedHandler(request, parameters, response);
                            }
                            else
                                entry.Handler.Invoke(request, parameters, response);
                        }
                        else
                        {
                            Log.DebugFormat("No handler found for path {0}.", requestPath);
                            notFoundHandler(request, parameters, response);
                        }                        
                    }
                    catch(Exception exception)
                    {
                        var intervention = errorHandler(request, exception, response);
                        // Only an explicit ExceptionHandled swallows the exception; any other
                        // result rethrows it with its original stack trace.
                        if (intervention != Intervention.ExceptionHandled)
                            throw;
                    }
                };
        }

        private RouteEntry FindRoute(Method method, string path)
        {
            // The method must match, and the path is compared ordinally ignoring case;
            // SingleOrDefault returns null when nothing matches.
            return entries.SingleOrDefault(e =>
                                 e.Method == method &&
                                 string.Compare(e.Route, path, StringComparison.OrdinalIgnoreCase) == 0);
        }
    }
}

using System.Web;
using System.Web.Routing;

namespace PelneLia.Services
{
    /// <summary>
    ///  Provides an abstraction for mapping route to processor object
    /// </summary>
    public class GenericRoute : IRouteHandler
    {
        /// <summary>
        /// The same instance serves every request on this route, so it is never recreated per
        /// request.
        /// </summary>
        private IHttpHandler _handler;

        public GenericRoute(IHttpHandler handler)
        {
            _handler = handler;
        }

        /// <summary>
        /// Returns the processor this route was created with
        /// </summary>
        /// <param name="context">The route request context</param>
        /// <returns>The processor</returns>
        IHttpHandler IRouteHandler.GetHttpHandler(RequestContext context)
        {
            return _handler;
        }

        /// <summary>
        /// Empty defaults and constraints mean no segment is optional or filtered.
        /// </summary>
        public static void Map(RouteCollection routes, IHttpHandler handler, string url)
        {
            Route route = new Route(url, new GenericRoute(handler))
            {
                Defaults = new RouteValueDictionary(),
                Constraints = new RouteValueDictionary()
            };
            routes.Add(route);
        }
    }
}

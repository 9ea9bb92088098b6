/*
 * Route constraint pattern matching any non-empty path except daf/add.min.js and daf/add.min.css.
 */
using System.Web.Routing;

namespace PelneLia.Services
{
    public class AddonRouteIgnoreConstraint
    {
        public string PathInfo => @"^(?!daf\/add\.min\.(js|css)$).+";
    }
}

/*
 * Site map provider that hides nodes marked with a Device attribute of "touch" from non-touch
 * clients and "desktop" from touch clients. Any other node falls through to the XML site map
 * provider's usual access check. ApplicationSiteMapProvider adds nothing to this base.
 */
using System.Web;

namespace PelneLia.Services
{
    public class ApplicationSiteMapProviderBase : System.Web.XmlSiteMapProvider
    {
        public override bool IsAccessibleToUser(HttpContext context, System.Web.SiteMapNode node)
        {
            string userDevice = node["Device"];
            bool isTouchClient = ApplicationServicesBase.IsTouchClient;
            // A missing or different Device value skips both checks.
            if (userDevice == "touch" && !isTouchClient)
            {
                return false;
            }
            if (userDevice == "desktop" && isTouchClient)
            {
                return false;
            }
            return base.IsAccessibleToUser(context, node);
        }
    }

    public class ApplicationSiteMapProvider : ApplicationSiteMapProviderBase
    {
    }
}

/*
 * Builds a CSS stylesheet from the theme and accent in the query string and sends it through the
 * shared compression helper. The response is marked publicly cacheable for a year.
 */
using System;
using System.Web;
using System.Web.Caching;
using System.Web.SessionState;

using PelneLia.Data;
using PelneLia.Services;

namespace PelneLia.Handlers {

    public class Theme : GenericHandlerBase, IHttpHandler, IRequiresSessionState {

        bool IHttpHandler.IsReusable {
            get {
                return true;
            }
        }

        void IHttpHandler.ProcessRequest(HttpContext context) {
            string theme = context.Request.QueryString["theme"];
            string accent = context.Request.QueryString["accent"];
            // Both values are required, so a request missing either one fails with status 400
            // before any application work is done.
            if (String.IsNullOrEmpty(theme) || String.IsNullOrEmpty(accent)) {
                throw new HttpException(400, "Bad Request");
            }
            new ApplicationServices(); // initialize the app to ensure that app styles are loaded
            string output = new StylesheetGenerator(theme, accent).ToString();
            context.Response.ContentType = "text/css";
            var cache = context.Response.Cache;
            cache.SetCacheability(HttpCacheability.Public);
            cache.SetOmitVaryStar(true);
            cache.SetExpires(DateTime.Now.AddDays(365));
            // With this set, the cached copy is served until the year-long expiry even when a
            // client sends headers asking for a fresh one.
            cache.SetValidUntilExpires(true);
            cache.SetLastModifiedFromFileDependencies();
            ApplicationServicesBase.CompressOutput(context, output);
        }
    }
}

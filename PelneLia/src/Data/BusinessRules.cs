/*
 * Adds to BusinessRulesBase a shared pattern for splitting comma lists with any spacing, and a
 * start address read from the current HTTP request headers.
 */
#region Using Directives

using System;
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.XPath;

#endregion

namespace PelneLia.Data {
    public class BusinessRules : BusinessRulesBase {

        public static Regex ListRegex = new Regex(@"\s*,\s*");

        public static string StartUrl {
            get {
                HttpContext context = HttpContext.Current;
                string startUrl = context.Request.Headers["X-Start-Url"];
                // Falls back to the Referer header when X-Start-Url is absent, and to an empty
                // string when both are missing, so callers never get null.
                if (startUrl == null) startUrl = context.Request.Headers["Referer"];
                if (startUrl == null) startUrl = String.Empty;
                return startUrl;
            }
        }
    }
}

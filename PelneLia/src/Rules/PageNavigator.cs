/*
 * Points an XPath navigator at a page element of the project's Application.Cache.xml. The document
 * is loaded once and shared through the ASP.NET cache, which drops it when the file changes, or
 * through the per-request items. Initialize reads Identifier, XPath and Constraint, then sets
 * Document, Navigator and Resolver.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Caching;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;

using PelneLia.Data;
using PelneLia.Services.Rest;

namespace PelneLia.Rules {
    public class PageNavigator : DataNavigator {

        public PageNavigator(string xpath)
            : this(xpath, null, null) {
        }

        public PageNavigator(string xpath, FieldValue[] identifier, string constraint)
            : base(false, xpath, identifier, constraint) {
        }

        public override void Initialize() {
            base.Initialize();
            var identifier = Identifier;
            // On the application route, the looked-up Applications identifier replaces any
            // identifier given to the constructor.
            if (XPath.StartsWith("/a:application/")) { // support 'application' route
                identifier = RESTfulResource.Current.LookupNavigationIdentifier("Applications");
            }
            // A null lookup leaves Identifier unchanged, but the null local value still makes the
            // code below pick the first page.
            if (identifier != null) {
                Identifier = identifier;
            }
            
            FileName = Path.Combine(Project.GetFullPath(), "Application.Cache.xml");
            Document = (XmlDocument)HttpContext.Current.Cache[CacheKey];
            if (Document == null) {
                Document = (XmlDocument)HttpContext.Current.Items[CacheKey];
            }
            if (Document == null) {
                Document = new XmlDocument {
                    PreserveWhitespace = true
                };
                // A missing file leaves an empty document, so the page selection below gives a
                // null Navigator.
                if (File.Exists(FileName)) {
                    Document.LoadXml(File.ReadAllText(FileName));
                }
                HttpContext.Current.Cache.Add(CacheKey, Document, new CacheDependency(FileName), Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.Normal, null);
            }
            Navigator = Document.CreateNavigator();
            Resolver = new XmlNamespaceManager(Navigator.NameTable);
            Resolver.AddNamespace("a", "urn:schemas-velsalia-com:data-aquarium-application");
            if (identifier != null) {
                // The first identifier value names the page. For example, "Home" selects
                // /a:application/a:pages/a:page[@name='Home'].
                Navigator = Navigator.SelectSingleNode(String.Format("/a:application/a:pages/a:page[@name='{0}']", identifier[0].Value), Resolver);
            }
            else {
                Navigator = Navigator.SelectSingleNode("/a:application/a:pages/a:page", Resolver);
            }
            // Constraint is a format string whose {0} takes the first identifier value. The result
            // is appended to XPath.
            if (Identifier != null && !String.IsNullOrEmpty(Constraint)) {
                XPath += String.Format(Constraint, Identifier[0].Value);
            }
        }
    }
}

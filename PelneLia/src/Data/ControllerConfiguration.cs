using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Xml.XPath;
using Newtonsoft.Json;

namespace PelneLia.Data {
    /// <summary>
    /// A data controller definition; XPath uses the prefix c for the controllers namespace.
    /// </summary>
    public class ControllerConfiguration {

        public const string Namespace = "urn:schemas-velsalia-com:data-aquarium";

        private XPathDocument _document;

        private XmlNamespaceManager _resolver;

        public ControllerConfiguration(XPathDocument document) {
            _document = document;
            _resolver = new XmlNamespaceManager(new NameTable());
            _resolver.AddNamespace("c", Namespace);
        }

        public XPathNavigator Navigator {
            get { return _document.CreateNavigator(); }
        }

        public string ControllerName {
            get { return (string)Navigator.Evaluate("string(/c:dataController/@name)", _resolver); }
        }

        public string Handler {
            get { return (string)Navigator.Evaluate("string(/c:dataController/@handler)", _resolver); }
        }

        /// <summary>
        /// Selects with the XPath, formatted with the args when there are any.
        /// </summary>
        public XPathNodeIterator Select(string xpath, params object[] args) {
            return Navigator.Select(args.Length > 0 ? String.Format(xpath, args) : xpath, _resolver);
        }

        /// <summary>
        /// The definition as JSON: elements are objects, attributes "@name" properties.
        /// </summary>
        public string ToJson() {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Navigator.OuterXml);
            return JsonConvert.SerializeXmlNode(doc.DocumentElement);
        }
    }

    public class DataControllerBase {

        private static SortedDictionary<string, ControllerConfiguration> _configurations = new SortedDictionary<string, ControllerConfiguration>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loads the embedded definition PelneLia.Controllers.{controller}.xml (the name in any
        /// case) once and keeps it.
        /// </summary>
        public static ControllerConfiguration CreateConfigurationInstance(Type t, string controller) {
            lock (_configurations) {
                ControllerConfiguration config;
                if (!_configurations.TryGetValue(controller, out config)) {
                    Assembly a = typeof(DataControllerBase).Assembly;
                    string resourceName = "PelneLia.Controllers." + controller + ".xml";
                    string name = a.GetManifestResourceNames().FirstOrDefault(n => n.Equals(resourceName, StringComparison.OrdinalIgnoreCase));
                    if (name == null)
                        throw new Exception(String.Format("The controller '{0}' does not exist.", controller));
                    using (Stream s = a.GetManifestResourceStream(name))
                        config = new ControllerConfiguration(new XPathDocument(s));
                    _configurations[controller] = config;
                }
                return config;
            }
        }

        /// <summary>
        /// True when the signed-in user is in any of the roles; each may be a comma-separated list.
        /// </summary>
        public static bool UserIsInRole(params string[] roles) {
            var user = HttpContext.Current.User;
            if (user == null || !user.Identity.IsAuthenticated)
                return false;
            foreach (string list in roles)
                foreach (string role in list.Split(','))
                    if (user.IsInRole(role.Trim()) || (System.Web.Security.Roles.Enabled && System.Web.Security.Roles.IsUserInRole(user.Identity.Name, role.Trim())))
                        return true;
            return false;
        }
    }

    public class ControllerUtilitiesBase {

        /// <summary>
        /// Returns a controller or view name that is a plain identifier, else throws.
        /// </summary>
        public static string ValidateName(string name) {
            if (name != null && !Regex.IsMatch(name, @"\A[A-Za-z_][A-Za-z0-9_]*\z"))
                throw new Exception(String.Format("Invalid name '{0}'.", name));
            return name;
        }
    }
}

using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;

using PelneLia.Data;
using PelneLia.Services.Rest;

namespace PelneLia.Rules {

    /// <summary>
    /// Navigates a data controller: the file {app}/controllers/{Controller}.xml, or its copy in
    /// Controllers.Cache.xml when the navigator reads the cache. An identifier named "Controller"
    /// names the controller, else the request's Controllers identifier does; any other identifier
    /// fills the constraint's {0}.
    /// </summary>
    public class ControllerNavigator : DataNavigator {

        public ControllerNavigator(string xpath)
            : this(false, xpath, null, null) {
        }

        public ControllerNavigator(string xpath, FieldValue identifier)
            : this(false, xpath, new FieldValue[] { identifier }, null) {
        }

        public ControllerNavigator(string xpath, FieldValue[] identifier)
            : this(false, xpath, identifier, null) {
        }

        public ControllerNavigator(string xpath, FieldValue[] identifier, string constraint)
            : this(false, xpath, identifier, constraint) {
        }

        public ControllerNavigator(bool readCache, string xpath, FieldValue identifier)
            : this(readCache, xpath, new FieldValue[] { identifier }, null) {
        }

        public ControllerNavigator(bool readCache, string xpath, FieldValue[] identifier, string constraint)
            : base(readCache, xpath, identifier, constraint) {
        }

        public string ControllerName { get; protected set; }

        public override void Initialize() {
            base.Initialize();
            FieldValue[] identifier = Identifier;
            if (identifier != null && identifier[0].Name == "Controller") {
                ControllerName = Convert.ToString(identifier[0].Value);
                identifier = null;
            }
            else {
                FieldValue[] controller = RESTfulResource.Current["Controllers"];
                if (controller != null)
                    ControllerName = Convert.ToString(controller[0].Value);
            }
            if (ReadCache)
                FileName = Path.Combine(Project.GetFullPath(), "Controllers.Cache.xml");
            else
                FileName = Path.Combine(Project.GetAppFolder(), "controllers", ControllerName + ".xml");
            Document = new XmlDocument();
            if (File.Exists(FileName))
                Document.Load(FileName);
            Navigator = Document.CreateNavigator();
            Resolver = new XmlNamespaceManager(Navigator.NameTable);
            Resolver.AddNamespace("c", "urn:schemas-velsalia-com:data-aquarium");
            if (ReadCache) {
                // the cache starts at the named controller, or at its root when it has none
                MoveToStart(String.Format("/c:dataControllerCollection/c:dataController[@name='{0}']", ControllerName), "/*");
            }
            else {
                // without a controller (a command on the collection) the navigator starts at the root of an empty document
                MoveToStart("/c:dataController", String.IsNullOrEmpty(ControllerName) ? "/" : null);
            }
            if (identifier != null && !String.IsNullOrEmpty(Constraint))
                XPath += String.Format(Constraint, identifier[0].Value);
        }

        private void MoveToStart(string xpath, string otherwise) {
            XPathNavigator start = Navigator.SelectSingleNode(xpath, Resolver);
            if (start == null && otherwise != null)
                start = Navigator.SelectSingleNode(otherwise, Resolver);
            Navigator = start;
        }

        public ControllerNavigator NewNavigator(string controller) {
            return NewNavigator(controller, ".");
        }

        /// <summary>
        /// A navigator of the same kind over another controller.
        /// </summary>
        public virtual ControllerNavigator NewNavigator(string controller, string xpath) {
            return new ControllerNavigator(xpath, new FieldValue[] { new FieldValue("Controller", controller) }, null);
        }
    }
}

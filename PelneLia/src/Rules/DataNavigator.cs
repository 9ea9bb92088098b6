using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Xml.XPath;

using PelneLia.Data;
using PelneLia.Models;
using PelneLia.Services.Rest;

namespace PelneLia.Rules {

    /// <summary>
    /// Reads and edits one studio document of a project. XPath is relative to the start node
    /// (Navigator); MoveNext walks its matches. Select opens a selection from the current node and
    /// EndSelect closes it, so the current node is the one of the innermost selection.
    /// </summary>
    public abstract class DataNavigator {

        private List<XPathNodeIterator> _selections = new List<XPathNodeIterator>();

        private List<StudioTransaction> _transactions = new List<StudioTransaction>();

        private string _requiredNodes;

        public DataNavigator(bool readCache, string xpath, FieldValue[] identifier, string constraint) {
            ReadCache = readCache;
            XPath = xpath;
            Identifier = identifier;
            Constraint = constraint;
            Project = ProjectsBusinessRules.FindProject();
            // outside a project there is no document: the navigator has no matches
            if (Project != null)
                Initialize();
        }

        /// <summary>
        /// True when the navigator reads the cached copy of the documents.
        /// </summary>
        public bool ReadCache { get; private set; }

        public string XPath { get; protected set; }

        public FieldValue[] Identifier { get; protected set; }

        public string Constraint { get; protected set; }

        public ProjectsModel Project { get; protected set; }

        public string FileName { get; protected set; }

        public XmlDocument Document { get; protected set; }

        public XPathNavigator Navigator { get; protected set; }

        public XmlNamespaceManager Resolver { get; protected set; }

        public bool Changed { get; set; }

        public string CacheKey {
            get {
                return "DataNavigator:" + FileName;
            }
        }

        public virtual bool SupportsLogging {
            get {
                return true;
            }
        }

        /// <summary>
        /// Comma-separated names of child elements that the start node must have.
        /// </summary>
        public string RequiredNodes {
            get {
                return _requiredNodes;
            }
            set {
                _requiredNodes = value;
                // only a data controller gets them: a navigator of the collection starts elsewhere
                if (!String.IsNullOrEmpty(value) && Navigator != null && Navigator.LocalName == "dataController")
                    foreach (string name in Regex.Split(value, @"\s*,\s*"))
                        EnsureElement(Navigator, name);
            }
        }

        /// <summary>
        /// The last log entry started. Setting it starts a new entry.
        /// </summary>
        public StudioTransaction Transaction {
            get {
                if (_transactions.Count == 0)
                    return null;
                return _transactions[_transactions.Count - 1];
            }
            set {
                _transactions.Add(value);
                if (_selections.Count > 0)
                    value.AssignTarget(CurrentNode);
            }
        }

        /// <summary>
        /// Opens the document of the project; the kinds of navigator override it.
        /// </summary>
        public virtual void Initialize() {
        }

        public static DataNavigator Create(string controller, string xpath) {
            ControllerNavigator nav = new ControllerNavigator(xpath, new FieldValue("Controller", controller));
            if (nav.Navigator == null)
                return null;
            return nav;
        }

        public XPathNodeIterator Iterator {
            get {
                if (_selections.Count == 0)
                    _selections.Add(new NodeSetIterator(Navigator, Navigator == null ? null : Navigator.Select(XPath, Resolver)));
                return _selections[_selections.Count - 1];
            }
        }

        protected XPathNavigator CurrentNode {
            get {
                if (_selections.Count == 0)
                    return Navigator;
                return _selections[_selections.Count - 1].Current;
            }
        }

        /// <summary>
        /// Calls the delegate at each match of XPath, then persists the changes. When the delegate
        /// throws, the cached document is dropped.
        /// </summary>
        public void Run(ModifyXmlDelegate d) {
            if (Navigator == null)
                RESTfulResource.ThrowError(404, "invalid_path", "The resource '{0}' does not exist.", RESTfulResource.Current.SelfUrl);
            XPathNodeIterator matches = Iterator;
            while (matches.MoveNext()) {
                // a transaction started before Run names the owners of the match
                if (Transaction != null)
                    Transaction.AssignTarget(matches.Current);
                try {
                    d();
                }
                catch {
                    // a refused write leaves no trace: the next read comes from the file
                    HttpContext.Current.Cache.Remove(CacheKey);
                    throw;
                }
            }
            Persist();
        }

        public bool MoveNext() {
            return Iterator.MoveNext();
        }

        public void Select(string xpath, params object[] args) {
            if (args != null && args.Length > 0)
                xpath = String.Format(xpath, args);
            XPathNavigator context = Iterator.Current;
            _selections.Add(new NodeSetIterator(context, context.Select(xpath, Resolver)));
        }

        public bool SelectAndMoveNext(string xpath, params object[] args) {
            Select(xpath, args);
            return MoveNext();
        }

        public void EndSelect() {
            if (_selections.Count > 1)
                _selections.RemoveAt(_selections.Count - 1);
        }

        public bool SelectAndMoveToDataView() {
            return SelectAndMoveNext("a:dataViews/a:dataView");
        }

        public bool SelectAndMoveToSnippet() {
            return SelectAndMoveNext("a:controls/a:control");
        }

        public string GetAttribute(string name) {
            return CurrentNode.GetAttribute(name, String.Empty);
        }

        public string GetAttribute(string name, string defaultValue) {
            string value = GetAttribute(name);
            if (String.IsNullOrEmpty(value))
                return defaultValue;
            return value;
        }

        public void SetAttribute(string name, object value) {
            SetAttribute(name, value, null);
        }

        /// <summary>
        /// Sets the attribute of the current node; null or an empty string removes it. With a log
        /// name the value is recorded into the transaction.
        /// </summary>
        public void SetAttribute(string name, object value, string logName) {
            string text = ToText(value);
            SetAttribute(CurrentNode, name, text);
            Record(logName, text);
        }

        /// <summary>
        /// Sets the attribute of the child element of the current node, creating the element when
        /// there is a value.
        /// </summary>
        public void SetAttribute(string element, string name, object value, string logName) {
            string text = ToText(value);
            XPathNavigator child = FindChild(CurrentNode, element);
            if (child == null && !String.IsNullOrEmpty(text)) {
                EnsureElement(CurrentNode, element);
                child = FindChild(CurrentNode, element);
            }
            if (child != null)
                SetAttribute(child, name, text);
            Record(logName, text);
        }

        private void SetAttribute(XPathNavigator node, string name, string value) {
            XPathNavigator attr = node.Clone();
            if (attr.MoveToAttribute(name, String.Empty)) {
                if (String.IsNullOrEmpty(value))
                    attr.DeleteSelf();
                else
                    attr.SetValue(value);
            }
            else if (!String.IsNullOrEmpty(value))
                node.CreateAttribute(String.Empty, name, String.Empty, value);
            Changed = true;
        }

        public string GetElement(string xpath) {
            XPathNavigator node = CurrentNode.SelectSingleNode(xpath, Resolver);
            if (node == null)
                return null;
            return node.Value;
        }

        public void SetElement(string name, string value, string logName) {
            SetElement(name, value, false, logName);
        }

        /// <summary>
        /// Sets the text of the child element (or of the current node when the name is "."), as
        /// CDATA when asked. An empty value removes the child element.
        /// </summary>
        public void SetElement(string name, string value, bool cdata, string logName) {
            XPathNavigator node = CurrentNode;
            XPathNavigator element = name == "." ? node.Clone() : FindChild(node, name);
            if (String.IsNullOrEmpty(value)) {
                if (name == ".")
                    element.InnerXml = String.Empty;
                else if (element != null)
                    element.DeleteSelf();
            }
            else {
                if (element == null) {
                    EnsureElement(node, name);
                    element = FindChild(node, name);
                }
                element.InnerXml = String.Empty;
                XmlWriter writer = element.AppendChild();
                if (cdata)
                    writer.WriteCData(value);
                else
                    writer.WriteString(value);
                writer.Close();
            }
            Changed = true;
            Record(logName, value);
        }

        public void EnsureElement(string name) {
            EnsureElement(CurrentNode, name);
        }

        private void EnsureElement(XPathNavigator node, string name) {
            if (FindChild(node, name) == null) {
                node.AppendChild(String.Format("<{0} xmlns=\"{1}\"/>", name, node.NamespaceURI));
                Changed = true;
            }
        }

        private static XPathNavigator FindChild(XPathNavigator node, string name) {
            XPathNavigator child = node.Clone();
            if (child.MoveToChild(name, node.NamespaceURI))
                return child;
            return null;
        }

        /// <summary>
        /// Makes the identifier unique among the values that xpath selects from the current node
        /// by giving it the next number.
        /// </summary>
        public void EnsureUniqueIdentifier(ref string identifier, string xpath) {
            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            XPathNodeIterator values = CurrentNode.Select(xpath, Resolver);
            while (values.MoveNext())
                existing.Add(values.Current.Value);
            if (identifier != null && existing.Contains(identifier)) {
                string baseName = identifier;
                int suffix = 1;
                Match m = Regex.Match(identifier, @"^(?<BaseName>.+?)(?<Suffix>\d+)$");
                if (m.Success) {
                    baseName = m.Groups["BaseName"].Value;
                    suffix = Convert.ToInt32(m.Groups["Suffix"].Value);
                }
                while (existing.Contains(identifier))
                    identifier = baseName + suffix++;
            }
        }

        public string EnsureUniqueIdentifier(string xml, ref string identifier, string xpath) {
            return EnsureUniqueIdentifier(xml, ref identifier, xpath, null);
        }

        /// <summary>
        /// Makes the identifier (or the default one when it is empty) unique and writes it into the
        /// attribute of the markup's root element that the last step of xpath names.
        /// </summary>
        public string EnsureUniqueIdentifier(string xml, ref string identifier, string xpath, string defaultIdentifier) {
            if (String.IsNullOrEmpty(identifier))
                identifier = defaultIdentifier;
            EnsureUniqueIdentifier(ref identifier, xpath);
            if (identifier == null)
                return xml;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            doc.DocumentElement.SetAttribute(xpath.Substring(xpath.LastIndexOf('@') + 1), identifier);
            return doc.DocumentElement.OuterXml;
        }

        public void Append(string xml, params StudioLogValue[] values) {
            Record(values);
            CurrentNode.AppendChild(RemoveDeclaration(xml));
            Changed = true;
        }

        public void InsertBefore(string xml, params StudioLogValue[] values) {
            Record(values);
            CurrentNode.InsertBefore(RemoveDeclaration(xml));
            Changed = true;
        }

        public void InsertAfter(string xml, params StudioLogValue[] values) {
            Record(values);
            CurrentNode.InsertAfter(RemoveDeclaration(xml));
            Changed = true;
        }

        /// <summary>
        /// Deletes the current node; the node's navigator moves to the parent.
        /// </summary>
        public void Delete() {
            Record();
            CurrentNode.DeleteSelf();
            Changed = true;
        }

        public string GetValue() {
            return CurrentNode.Value;
        }

        public void SetValue(string value) {
            CurrentNode.SetValue(value);
            Changed = true;
        }

        public string OuterXml {
            get {
                return CurrentNode.OuterXml;
            }
        }

        public XPathNavigator Clone() {
            return CurrentNode.Clone();
        }

        /// <summary>
        /// The name of the data controller that owns the current node.
        /// </summary>
        public string ToControllerName() {
            XmlNamespaceManager resolver = new XmlNamespaceManager(CurrentNode.NameTable);
            resolver.AddNamespace("c", "urn:schemas-velsalia-com:data-aquarium");
            XPathNavigator name = CurrentNode.SelectSingleNode("ancestor-or-self::c:dataController/@name", resolver);
            if (name == null)
                return null;
            return name.Value;
        }

        /// <summary>
        /// Gives the items element of the current field (or the one that holds the current node) a
        /// lookup style when it has none.
        /// </summary>
        public void ConfigureFieldAsStaticLookup() {
            XPathNavigator items = CurrentNode.SelectSingleNode("ancestor-or-self::*[local-name()='items']");
            if (items == null)
                items = FindChild(CurrentNode, "items");
            if (items != null && String.IsNullOrEmpty(items.GetAttribute("style", String.Empty)))
                SetAttribute(items, "style", "DropDownList");
        }

        /// <summary>
        /// Writes the changed document (pretty, UTF-8) and the log entries of its transactions; an
        /// unchanged document writes neither.
        /// </summary>
        public void Persist() {
            if (Changed) {
                // a file that the rule has moved aside (a deleted controller) stays deleted
                if (File.Exists(FileName))
                    File.WriteAllText(FileName, ToPrettyXml(Document.OuterXml), Encoding.UTF8);
                Changed = false;
                if (SupportsLogging)
                    foreach (StudioTransaction t in _transactions)
                        t.WriteTo(Path.Combine(Project.GetFullPath(), t.Log + ".Log.xml"));
            }
            _transactions.Clear();
        }

        public static string ToPrettyXml(string xml) {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlWriterSettings settings = new XmlWriterSettings {
                Indent = true,
                IndentChars = "  ",
                NamespaceHandling = NamespaceHandling.OmitDuplicates,
                Encoding = new UTF8Encoding(false)
            };
            using (MemoryStream stream = new MemoryStream()) {
                using (XmlWriter writer = XmlWriter.Create(stream, settings)) {
                    foreach (XmlNode node in doc.ChildNodes)
                        if (node.NodeType != XmlNodeType.XmlDeclaration)
                            node.WriteTo(writer);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static bool IsValidIdentifier(string identifier) {
            return !String.IsNullOrEmpty(identifier) && Regex.IsMatch(identifier, @"^[A-Za-z_]\w*$");
        }

        private void Record(params StudioLogValue[] values) {
            StudioTransaction t = Transaction;
            if (t != null) {
                t.AssignTarget(CurrentNode);
                t.Values.AddRange(values);
                // a structural change is an entry of its own: only entries that set property values merge
                t.CanMerge = false;
            }
        }

        private void Record(string logName, string value) {
            if (!String.IsNullOrEmpty(logName) && Transaction != null) {
                Transaction.AssignTarget(CurrentNode);
                Transaction.AddValue(logName, value);
            }
        }

        private static string ToText(object value) {
            if (value == null)
                return null;
            if (value is bool)
                return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string RemoveDeclaration(string xml) {
            return Regex.Replace(xml, @"^\s*<\?xml[^>]*\?>\s*", String.Empty);
        }

        /// <summary>
        /// The nodes of a selection, taken when it opens, so that edits made while walking them
        /// don't disturb the walk. Before the first MoveNext the current node is the context node.
        /// </summary>
        private class NodeSetIterator : XPathNodeIterator {

            private XPathNavigator _context;

            private List<XPathNavigator> _nodes;

            private int _position;

            public NodeSetIterator(XPathNavigator context, XPathNodeIterator nodes) {
                _context = context;
                _nodes = new List<XPathNavigator>();
                while (nodes != null && nodes.MoveNext())
                    _nodes.Add(nodes.Current.Clone());
            }

            private NodeSetIterator(NodeSetIterator other) {
                _context = other._context;
                _nodes = other._nodes;
                _position = other._position;
            }

            public override XPathNavigator Current {
                get {
                    if (_position == 0)
                        return _context;
                    return _nodes[_position - 1];
                }
            }

            public override int CurrentPosition {
                get {
                    return _position;
                }
            }

            public override int Count {
                get {
                    return _nodes.Count;
                }
            }

            public override bool MoveNext() {
                if (_position >= _nodes.Count)
                    return false;
                _position++;
                return true;
            }

            public override XPathNodeIterator Clone() {
                return new NodeSetIterator(this);
            }
        }
    }
}

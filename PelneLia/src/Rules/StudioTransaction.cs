/*
 * Builds one transaction of a studio log and writes it into an XML log file. Callers set the Kind
 * fields and owner flags, add values with AddValue, and fill the Target directly with ChangeTarget
 * or from a position in the project XML with AssignTarget, before calling WriteTo. WriteTo loads
 * or creates the file, either appends a new transaction element or reuses the last one for a
 * mergeable update, then writes the values into it and saves the whole document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace PelneLia.Rules {

    /// <summary>
    /// One entry of a studio log (Controllers.Log.xml, Application.Log.xml) that the builder replays.
    /// The owner flags name the kinds of owners whose ids go into the Target.
    /// </summary>
    public class StudioTransaction {

        /// <summary>
        /// Kept in insertion order; AddValue keeps names unique, so WriteTo sees each name once.
        /// </summary>
        private List<StudioLogValue> _values = new List<StudioLogValue>();

        /// <summary>
        /// Maps an owner kind such as "controller" or "field" to the owner's id; WriteTo turns each
        /// pair into an attribute of the entry's target element.
        /// </summary>
        private Dictionary<string, string> _target = new Dictionary<string, string>();

        public StudioTransaction() {
            // Updates merge into the previous entry by default; clearing this forces a new
            // transaction element.
            CanMerge = true;
        }

        public StudioLog Log { get; set; }

        public LogTransactionKind Kind { get; set; }

        public string KindValue { get; set; }

        public string KindAttributeName { get; set; }

        public string KindAttributeValue { get; set; }

        public string KindPathName { get; set; }

        public string KindPathValue { get; set; }

        public bool CanMerge { get; set; }

        public bool Controller { get; set; }

        public bool ActionGroup { get; set; }

        public bool Action { get; set; }

        public bool Rule { get; set; }

        public bool Field { get; set; }

        public bool Item { get; set; }

        public bool Page { get; set; }

        public bool DataView { get; set; }

        public bool UserControl { get; set; }

        public Dictionary<string, string> Target {
            get {
                return _target;
            }
        }

        public List<StudioLogValue> Values {
            get {
                return _values;
            }
        }

        /// <summary>
        /// Adds a value; a value of the same name is replaced, so the last one given wins.
        /// </summary>
        public void AddValue(string name, string value) {
            StudioLogValue v = _values.Find(x => x.Name == name);
            if (v == null)
                _values.Add(new StudioLogValue { Name = name, Value = value });
            else
                v.Value = value;
        }

        /// <summary>
        /// Sets or overwrites one id; since AssignTarget skips names already present, an id set
        /// here before AssignTarget survives it.
        /// </summary>
        public void ChangeTarget(string name, string value) {
            _target[name] = value;
        }

        /// <summary>
        /// Puts the ids of the node's owners named by the flags into the Target, keeping the ids
        /// that are already there.
        /// </summary>
        public void AssignTarget(XPathNavigator node) {
            if (node == null)
                return;
            // Binds the prefixes c and a used in the XPaths below, against the navigator's own
            // name table.
            XmlNamespaceManager resolver = new XmlNamespaceManager(node.NameTable);
            resolver.AddNamespace("c", "urn:schemas-velsalia-com:data-aquarium");
            resolver.AddNamespace("a", "urn:schemas-velsalia-com:data-aquarium-application");
            AssignTarget(node, resolver, Controller, "controller", "c:dataController/@name");
            AssignTarget(node, resolver, ActionGroup, "actionGroup", "c:actionGroup/@id");
            AssignTarget(node, resolver, Action, "action", "c:action/@id");
            AssignTarget(node, resolver, Rule, "rule", "c:rule/@id");
            AssignTarget(node, resolver, Field, "field", "c:field/@name");
            AssignTarget(node, resolver, Item, "item", "c:item/@value");
            AssignTarget(node, resolver, Page, "page", "a:page/@name");
            AssignTarget(node, resolver, DataView, "dataView", "a:dataView/@id");
            AssignTarget(node, resolver, UserControl, "userControl", "a:userControl/@name");
        }

        private void AssignTarget(XPathNavigator node, XmlNamespaceManager resolver, bool flag, string name, string xpath) {
            if (flag && !_target.ContainsKey(name)) {
                // ancestor-or-self looks at the node itself and its enclosing elements, so a field
                // node inside a data controller yields the controller's name for "controller" and
                // its own name for "field".
                XPathNavigator id = node.SelectSingleNode("ancestor-or-self::" + xpath, resolver);
                if (id != null)
                    _target[name] = id.Value;
            }
        }

        /// <summary>
        /// Appends the entry to the root of the log file. An Update that can merge joins the last
        /// entry when that one is an Update of the same target.
        /// </summary>
        public void WriteTo(string fileName) {
            XmlDocument log = new XmlDocument();
            if (File.Exists(fileName))
                log.Load(fileName);
            else
                log.LoadXml("<log/>");
            XmlElement last = (XmlElement)log.DocumentElement.SelectSingleNode("transaction[last()]");
            XmlElement entry;
            // Merging needs all of these: an Update, CanMerge, an existing last transaction whose
            // kind attribute also reads Update, and a target with exactly the same pairs; e.g. two
            // Updates of the same field in a row end up in one element, with later values
            // replacing earlier ones of the same name.
            if (Kind == LogTransactionKind.Update && CanMerge && last != null && last.GetAttribute("kind") == Kind.ToString() && HasSameTarget(last))
                entry = last;
            else {
                entry = log.CreateElement("transaction");
                entry.SetAttribute("kind", Kind.ToString());
                if (!String.IsNullOrEmpty(KindAttributeName))
                    entry.SetAttribute(KindAttributeName, KindAttributeValue);
                if (!String.IsNullOrEmpty(KindPathName))
                    entry.SetAttribute(KindPathName, KindPathValue);
                if (KindValue != null)
                    entry.SetAttribute("value", KindValue);
                // An empty Target writes no target element, which HasSameTarget then counts as
                // zero ids.
                if (_target.Count > 0) {
                    XmlElement target = log.CreateElement("target");
                    foreach (KeyValuePair<string, string> t in _target)
                        target.SetAttribute(t.Key, t.Value);
                    entry.AppendChild(target);
                }
                log.DocumentElement.AppendChild(entry);
            }
            foreach (StudioLogValue v in _values) {
                XmlElement value = null;
                // A value element of the same name already in the entry, as after a merge, is
                // reused so it is overwritten instead of duplicated; if several match, the last
                // one is used.
                foreach (XmlElement e in entry.SelectNodes("value"))
                    if (e.GetAttribute("name") == v.Name)
                        value = e;
                if (value == null) {
                    value = log.CreateElement("value");
                    value.SetAttribute("name", v.Name);
                    entry.AppendChild(value);
                }
                value.InnerText = v.Value ?? String.Empty;
                // Setting IsEmpty removes the empty text node added above, so a null value leaves
                // the element without children, unlike an empty string.
                if (v.Value == null)
                    value.IsEmpty = true;
            }
            // The whole document is rewritten as UTF-8 on every call, formatted by
            // DataNavigator.ToPrettyXml.
            File.WriteAllText(fileName, DataNavigator.ToPrettyXml(log.OuterXml), Encoding.UTF8);
        }

        private bool HasSameTarget(XmlElement entry) {
            XmlElement target = (XmlElement)entry.SelectSingleNode("target");
            // A missing target element counts as zero ids, so it matches only an empty Target.
            int count = target == null ? 0 : target.Attributes.Count;
            if (count != _target.Count)
                return false;
            foreach (KeyValuePair<string, string> t in _target)
                if (!target.HasAttribute(t.Key) || target.GetAttribute(t.Key) != t.Value)
                    return false;
            return true;
        }
    }
}

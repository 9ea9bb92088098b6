/*
 * Reads request parameters through SelectFieldValue and builds resource URLs from nodes in an XML
 * controller definition. Also renames fields inside sort expressions and command text. The generic
 * data parameter is always returned as a non-empty JArray. The URL helpers rebuild addresses by
 * splitting Resource.SelfUrl or Resource.RawUrl on '/'. RenameResource writes the new address back
 * to Resource.RawUrl and marks the resource as moved.
 */
#region Using Directives

using PelneLia.Data;

using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Configuration;
using System.Web.Security;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.Xml.XPath;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#endregion

namespace PelneLia.Rules {
    public class SharedBusinessRules: PelneLia.Data.BusinessRules {

        public JArray ReadGenericDataParameter() {
            JArray data = null;
            string jsonOrYaml = Convert.ToString(SelectFieldValue("Parameters_Data"));
            if (!String.IsNullOrEmpty(jsonOrYaml)) {
                // A leading '[' marks an array. The array is wrapped as {"_list":[...]} because
                // ParseYamlOrJson returns a JObject, and the array is then read back from the
                // _list key.
                if (Regex.IsMatch(jsonOrYaml, @"^\s*\[")) {
                    JObject hash = TextUtility.ParseYamlOrJson(String.Format(@"{{""_list"":{0}}}", jsonOrYaml));
                    data = (JArray) hash["_list"];
                }
                else {
                    // Any other text is parsed as one object and wrapped in a one-element array.
                    data = new JArray();
                    data.Add(TextUtility.ParseYamlOrJson(Convert.ToString(SelectFieldValue("Parameters_Data"))));
                }
            }
            // A missing or empty parameter, or an empty array, throws here, so callers can rely on
            // at least one element.
            if (data == null || data.Count == 0) throw new Exception("The 'data' parameter must specify a valid JSON/Yaml object or array.");
            return data;
        }

        public string ReadNewIdentifier() {
            return (string) SelectFieldValue("Parameters_NewIdentifier");
        }

        public string ReadIdentifierType() {
            return (string) SelectFieldValue("Parameters_IdentifierType");
        }

        /// <summary>
        /// Stores a one-element array whose _links.self.href is the current raw URL.
        /// ReadGenericDataParameter then yields a reference to this resource.
        /// </summary>
        public void UseSelfAsGenericDataParameter() {
            var selfReference = new JArray() {
                JObject.FromObject(new {
                    _links = new {
                        self = new {
                            href = Resource.RawUrl
                        }
                    }
                })
            };
            UpdateFieldValue("Parameters_Data", selfReference, true);
        }

        /// <summary>
        /// Puts a space between a lowercase letter and a following uppercase letter, digit or
        /// underscore, then turns each run of underscores into one space. For example, "unitPrice"
        /// becomes "unit Price".
        /// </summary>
        public static string PrettyText(string text) {
            text = Regex.Replace(text, @"(\p{Ll})([\p{Lu}\d_])", "$1 $2");
            text = Regex.Replace(text, @"_+", " ");
            return text;
        }

        public string ToControllerResourceUrl(XPathNodeIterator iterator, XmlNamespaceManager resolver) {
            return ToControllerResourceUrl(iterator.Current, resolver);
        }

        /// <summary>
        /// Each lookup finds the nearest enclosing element of its kind. When there is no such
        /// ancestor the part stays null and is left out of the URL.
        /// </summary>
        public string ToControllerResourceUrl(XPathNavigator nav, XmlNamespaceManager resolver) {
            string controller = null;
            XPathNavigator ctrl = nav.SelectSingleNode("ancestor-or-self::c:dataController", resolver);
            if (ctrl != null) controller = ctrl.GetAttribute("name", String.Empty);
            string view = null;
            XPathNavigator v = nav.SelectSingleNode("ancestor-or-self::c:view", resolver);
            if (v != null) view = v.GetAttribute("id", String.Empty);
            string category = null;
            XPathNavigator c = nav.SelectSingleNode("ancestor-or-self::c:category", resolver);
            if (c != null) category = c.GetAttribute("id", String.Empty);
            string dataField = null;
            XPathNavigator df = nav.SelectSingleNode("ancestor-or-self::c:dataField", resolver);
            if (df != null) dataField = df.GetAttribute("fieldName", String.Empty);
            string field = null;
            XPathNavigator f = nav.SelectSingleNode("ancestor-or-self::c:field", resolver);
            if (f != null) field = f.GetAttribute("name", String.Empty);
            return ToControllerResourceUrl(controller, view, category, dataField, field);
        }

        public string ToControllerResourceUrl(DataNavigator nav) {
            return ToControllerResourceUrl(nav.Iterator, nav.Resolver);
        }

        public string ToControllerResourceUrl(string controller, string view, string category, string dataField, string field) {
            List<string> segs = new List<string>( Resource.SelfUrl.Split('/') );
            segs.RemoveRange(4, segs.Count - 4);
            // Adds a name/value pair for each part that is present. For example, controller
            // "Orders" with field "OrderID" gives ".../controllers/Orders/fields/OrderID".
            if (!String.IsNullOrEmpty(controller)) segs.AddRange( new string[] { "controllers", controller });
            if (!String.IsNullOrEmpty(view)) segs.AddRange( new string[] { "views", view });
            if (!String.IsNullOrEmpty(category)) segs.AddRange( new string[] { "categories", category });
            if (!String.IsNullOrEmpty(dataField)) segs.AddRange( new string[] { "data-fields", dataField });
            if (!String.IsNullOrEmpty(field)) segs.AddRange( new string[] { "fields", field });
            return String.Join("/", segs);
        }

        public void ReplaceFieldNameInSortExpression(DataNavigator nav, string oldFieldName, string newFieldName) {
            List<string> orderings = new List<string>( Regex.Split( nav.GetAttribute("sortExpression"), @"\s*,\s*" ) );
            bool changed = false;
            for (int i = 0; i < orderings.Count; ) {
                string ordering = orderings[i];
                // Only the first whole-word occurrence in each ordering is replaced.
                Match match = Regex.Match(ordering, @"\b" + oldFieldName + @"\b");
                if (match.Success) {
                    if (String.IsNullOrEmpty(newFieldName)) {
                        // i is not advanced after a removal, because the next ordering moves into
                        // position i.
                        orderings.RemoveAt(i);
                    }
                    else {
                        orderings[i++] = (ordering.Substring(0, match.Index) + newFieldName + ordering.Substring(match.Index + match.Length));
                    }
                    changed = true;
                }
                else {
                    i += 1;
                }
            }
            // The attribute is written only when something changed. An emptied list deletes the
            // attribute; otherwise the orderings are joined again with ", ".
            if (changed) {
                nav.Select("@sortExpression");
                if (nav.MoveNext()) {
                    if (orderings.Count == 0) nav.Delete();
                    else nav.SetValue(String.Join(", ", orderings));
                }
                nav.EndSelect();
            }
        }

        public void ReplaceFieldNameInCommandText(DataNavigator nav, string oldIdentifier, string newIdentifier) {
            string oldCommandText = nav.Iterator.Current.InnerXml;
            if (!String.IsNullOrEmpty(oldCommandText)) {
                // Matches the identifier only in the exact form " "name", that is, preceded by
                // quote-space-quote and followed by a quote.
                string newCommandText = oldCommandText.Replace(@""" """ + oldIdentifier + @"""", @""" """ + newIdentifier + @"""");
                if (newCommandText != oldCommandText) {
                    // When the text changed, the node's content is replaced by a single CDATA
                    // section holding the new command text.
                    nav.Iterator.Current.InnerXml = String.Empty;
                    XmlWriter writer = nav.Iterator.Current.AppendChild();
                    writer.WriteCData(newCommandText);
                    writer.Close();
                }
            }
        }

        public string ExtendResourceUrl(string resourceUrl, string expresion, string extendWith, params Object[] args) {
            Match match = Regex.Match(resourceUrl, expresion);
            // Cuts the URL just after the first match and then appends the formatted suffix. With
            // no match the full URL is kept before appending. For example,
            // "/a/controllers/X/views/v1" with "/controllers/[^/]+" and "/views/{0}", "v2" gives
            // "/a/controllers/X/views/v2".
            if (match.Success) resourceUrl = resourceUrl.Substring(0, match.Index + match.Length);
            if (!String.IsNullOrEmpty(extendWith)) resourceUrl += String.Format(extendWith, args);
            return resourceUrl;
        }

        public void RenameResource(string newIdentifier) {
            RenameResource(newIdentifier, null);
        }

        public void RenameResource(string newIdentifier, RenameResourceDelegate callback) {
            List<string> segs = new List<string>(Resource.RawUrl.Split('/'));
            // A trailing "rename" segment is dropped so the identifier before it gets replaced.
            // For example, ".../fields/Old/rename" becomes ".../fields/New".
            if (segs[segs.Count - 1] == "rename") {
                segs.RemoveAt(segs.Count - 1);
            }
            segs[segs.Count - 1] = newIdentifier;
            // The callback can edit the segment list before it is joined back into RawUrl.
            if (callback != null) callback(segs);
            Resource.RawUrl = String.Join("/", segs);
            Resource.WasMoved = true;
        }
    }
}

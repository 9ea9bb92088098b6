/*
 * Reads attribute text made of name="value" pairs into a name-to-value map sorted by name, and
 * writes the map back out in the same form. The constructor runs Parse. The indexer returns null
 * for a missing name and removes the entry when null is assigned. ToString emits the pairs in key
 * order, each with a leading space.
 */
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text.RegularExpressions;
using System.Text;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace PelneLia.Handlers {
    public class AttributeDictionary : SortedDictionary<string, string> {
        public AttributeDictionary(string attributes) {
            Parse(attributes);
        }

        /// <summary>
        /// This hides the base indexer, so reading an absent name gives null instead of throwing
        /// KeyNotFoundException.
        /// </summary>
        public new string this[string name] {
            get {
                return ValueOf(name, null);
            }
            set {
                if (value == null)
                    Remove(name);
                else
                    base[name] = value;
            }
        }

        public string ValueOf(string name, string defaultValue) {
            string value = null;
            if (!TryGetValue(name, out value))
                value = defaultValue;
            return value;
        }

        public void Parse(string attributes) {
            // For ` a = "x" b="y z"` the matches are a→x and b→y z. The lazy Value group stops at
            // the next quote, so a value cannot contain a quote. A repeated name keeps its last
            // value.
            const string pattern = @"\s*(?'Name'[\w\-]+?)\s*=\s*""(?'Value'.+?)""";
            for (Match match = Regex.Match(attributes, pattern); match.Success; match = match.NextMatch())
                this[match.Groups["Name"].Value] = match.Groups["Value"].Value;
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            foreach (string key in Keys)
                sb.AppendFormat(" {0}=\"{1}\"", key, this[key]);
            return sb.ToString();
        }
    }
}

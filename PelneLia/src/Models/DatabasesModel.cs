using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using PelneLia.Data;
using PelneLia.Rules;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of the project database, described by the project's Database.Schema.xml.
    /// </summary>
    public class DatabasesModel : BusinessObjectModel
    {
        public string Id { get; set; }

        /// <summary>
        /// The schema file as JSON: attributes and child elements become properties, repeated
        /// elements an array. An empty object when the project has no schema file.
        /// </summary>
        public JObject ReadSchemaFieldValusAsJson()
        {
            string path = Path.Combine(ProjectsBusinessRules.FindProject().GetFullPath(), "Database.Schema.xml");
            if (!File.Exists(path))
                return new JObject();
            return ToJson(XDocument.Load(path).Root) as JObject ?? new JObject();
        }

        private static JToken ToJson(XElement element)
        {
            if (!element.HasAttributes && !element.HasElements)
                return element.Value;
            JObject result = new JObject();
            foreach (XAttribute a in element.Attributes())
                if (!a.IsNamespaceDeclaration)
                    result[a.Name.LocalName] = a.Value;
            foreach (var group in element.Elements().GroupBy(e => e.Name.LocalName))
            {
                if (group.Count() == 1)
                    result[group.Key] = ToJson(group.First());
                else
                    result[group.Key] = new JArray(group.Select(ToJson));
            }
            return result;
        }
    }
}

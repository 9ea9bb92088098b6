using System.IO;
using System.Web;
using PelneLia.Data;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of a studio hierarchy: the file ~/config/studio/hierarchies/{Name}.yaml.
    /// </summary>
    public class HierarchiesModel : BusinessObjectModel
    {
        public string Name { get; set; }

        /// <summary>
        /// The definition blob; during a download it carries the output stream.
        /// </summary>
        public object Definition { get; set; }

        /// <summary>
        /// The YAML definition as JSON text.
        /// </summary>
        public string ReadDefinitionFieldValue()
        {
            string path = HttpContext.Current.Server.MapPath("~/config/studio/hierarchies/" + Name + ".yaml");
            return TextUtility.ParseYamlOrJson(File.ReadAllText(path)).ToString();
        }
    }
}

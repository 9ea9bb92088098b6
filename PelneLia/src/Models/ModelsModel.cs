using System.IO;
using PelneLia.Data;
using PelneLia.Rules;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of a data model of the project: the file {Name}.model.xml in the controllers folder.
    /// </summary>
    public class ModelsModel : BusinessObjectModel
    {
        public string Name { get; set; }

        public string BaseSchema { get; set; }

        public string BaseTable { get; set; }

        public string Alias { get; set; }

        public bool? HasDetails { get; set; }

        /// <summary>
        /// The definition blob; during a download it carries the output stream.
        /// </summary>
        public object Definition { get; set; }

        /// <summary>
        /// The text of the model's definition file.
        /// </summary>
        public string ReadDefinitionFieldValue()
        {
            string folder = ProjectsBusinessRules.FindProject().GetControllersFolder();
            return File.ReadAllText(Path.Combine(folder, Name + ".model.xml"));
        }
    }
}

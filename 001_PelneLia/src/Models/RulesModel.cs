using PelneLia.Data;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of a business rule of a data controller.
    /// </summary>
    public class RulesModel : BusinessObjectModel
    {
        public string Id { get; set; }

        public string Type { get; set; }

        public string CommandName { get; set; }

        public string CommandArgument { get; set; }

        public string Phase { get; set; }

        public string Script { get; set; }

        public string FileName { get; set; }

        public string ScriptLanguage { get; set; }

        public FieldValue this[RulesDataField field]
        {
            get
            {
                return GetFieldValue(field.ToString());
            }
        }
    }
}

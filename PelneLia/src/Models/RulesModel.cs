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

        private string _phase;

        // Insert sets the default phase in code before it persists the modified properties.
        public string Phase
        {
            get { return _phase; }
            set { _phase = value; AssignFieldValue(new FieldValue("Phase", null, value)); }
        }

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

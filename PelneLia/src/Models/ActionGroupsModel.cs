using PelneLia.Data;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of an action group of a data controller.
    /// </summary>
    public class ActionGroupsModel : BusinessObjectModel
    {
        public string Id { get; set; }

        private string _scope;

        // Insert sets the scope in code before it persists the modified properties.
        public string Scope
        {
            get { return _scope; }
            set { _scope = value; AssignFieldValue(new FieldValue("Scope", null, value)); }
        }

        public string HeaderText { get; set; }

        public bool? Flat { get; set; }

        public bool? HasActions { get; set; }

        public FieldValue this[ActionGroupsDataField field]
        {
            get
            {
                return GetFieldValue(field.ToString());
            }
        }
    }
}

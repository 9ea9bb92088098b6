using PelneLia.Data;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of an action group of a data controller.
    /// </summary>
    public class ActionGroupsModel : BusinessObjectModel
    {
        public string Id { get; set; }

        public string Scope { get; set; }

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

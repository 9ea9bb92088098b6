using PelneLia.Data;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of a static item of a lookup field; Id is its position.
    /// </summary>
    public class FieldItemsModel : BusinessObjectModel
    {
        public int? Id { get; set; }

        public string Value { get; set; }

        public string Text { get; set; }

        public FieldValue this[FieldItemsDataField field]
        {
            get
            {
                return GetFieldValue(field.ToString());
            }
        }
    }
}

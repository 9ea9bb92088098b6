/*
 * Holds a user control as a business object whose five string properties share their names with
 * the UserControlsDataField members.
 */
using PelneLia.Data;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of a user control of the application.
    /// </summary>
    public class UserControlsModel : BusinessObjectModel
    {
        public string Name { get; set; }

        public string Prefix { get; set; }

        public string Generate { get; set; }

        public string Body { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// Looks up the field value by the member's name, so UserControlsDataField.Prefix reads the
        /// value stored as "Prefix".
        /// </summary>
        public FieldValue this[UserControlsDataField field]
        {
            get
            {
                return GetFieldValue(field.ToString());
            }
        }
    }
}

using System;
using PelneLia.Data;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of an access control rule from the project's touch-settings.json.
    /// </summary>
    public class AccessControlRuleModel : BusinessObjectModel
    {
        public string Id { get; set; }

        private string _triggerField;

        // Rename sets the trigger field in code before the update persists the modified fields.
        public string TriggerField
        {
            get { return _triggerField; }
            set { _triggerField = value; AssignFieldValue(new FieldValue("TriggerField", null, value)); }
        }

        public string Where { get; set; }

        public string Controller { get; set; }

        public bool? Enabled { get; set; }

        public string Access { get; set; }

        public string Roles { get; set; }

        public string Comment { get; set; }

        public FieldValue this[AccessControlRuleDataField field]
        {
            get
            {
                return GetFieldValue(field.ToString());
            }
        }

        /// <summary>
        /// True when the rule names no controller, or lists the given one (comma-separated, any case).
        /// </summary>
        public bool AppliesToController(string controllerName)
        {
            if (String.IsNullOrEmpty(Controller))
                return true;
            foreach (string name in BusinessRules.ListRegex.Split(Controller.Trim()))
                if (name.Equals(controllerName, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}

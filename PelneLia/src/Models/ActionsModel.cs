/*
 * Holds one action's settings as properties, and its indexer reads field values from the base
 * class by ActionsDataField name. Among the properties, only Confirmation reports a change to the
 * base class when it is set.
 */
using PelneLia.Data;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of an action of an action group.
    /// </summary>
    public class ActionsModel : BusinessObjectModel
    {
        public string Id { get; set; }

        public string CommandName { get; set; }

        public string CommandArgument { get; set; }

        public string HeaderText { get; set; }

        public string Description { get; set; }

        public string CssClass { get; set; }

        public string Roles { get; set; }

        public bool? CausesValidation { get; set; }

        public string Key { get; set; }

        public string Notify { get; set; }

        public string Data { get; set; }

        public string WhenLastCommandName { get; set; }

        public string WhenLastCommandArgument { get; set; }

        public bool? WhenKeySelected { get; set; }

        public string WhenTag { get; set; }

        public string WhenView { get; set; }

        public string WhenHRef { get; set; }

        public string WhenClientScript { get; set; }

        private string _confirmation;

        // Update rebuilds the confirmation in code before it persists it as modified.
        public string Confirmation
        {
            get { return _confirmation; }
            // Besides storing the value, the setter hands the base class a FieldValue named
            // Confirmation, which the plain auto-properties never do.
            set { _confirmation = value; AssignFieldValue(new FieldValue("Confirmation", null, value)); }
        }

        public string ConfirmSurvey { get; set; }

        public string ConfirmController { get; set; }

        public string ConfirmView { get; set; }

        public string ConfirmCommand { get; set; }

        public string ConfirmArgument { get; set; }

        public string ConfirmTitle { get; set; }

        public bool? HasRules { get; set; }

        /// <summary>
        /// The enum member's name is the key, so each member must match a property name; Id and
        /// HasRules have no member and can't be read this way.
        /// </summary>
        public FieldValue this[ActionsDataField field]
        {
            get
            {
                return GetFieldValue(field.ToString());
            }
        }
    }
}

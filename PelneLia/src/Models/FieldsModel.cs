/*
 * Holds one field's settings as properties, and its indexer reads field values from the base class
 * by FieldsDataField name. IsVirtual and Label keep backing fields so that their setters can also
 * hand the base class a FieldValue under their own names. The other properties are plain
 * auto-properties that report nothing when they are set.
 */
using PelneLia.Data;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of a field of a data controller.
    /// </summary>
    public class FieldsModel : BusinessObjectModel
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public int? Length { get; set; }

        public bool? IsPrimaryKey { get; set; }

        /// <summary>
        /// Backing field for IsVirtual; null is a distinct state from false.
        /// </summary>
        private bool? _isVirtual;

        // The rules set IsVirtual and Label in code before they persist the modified properties.
        public bool? IsVirtual
        {
            get { return _isVirtual; }
            // Besides storing the value, the setter hands the base class a FieldValue named
            // IsVirtual, the same name the indexer reads with FieldsDataField.IsVirtual.
            set { _isVirtual = value; AssignFieldValue(new FieldValue("IsVirtual", null, value)); }
        }

        private string _label;

        public string Label
        {
            get { return _label; }
            // Like IsVirtual, the setter hands the base class a FieldValue named Label.
            set { _label = value; AssignFieldValue(new FieldValue("Label", null, value)); }
        }

        public bool? ShowInSummary { get; set; }

        public bool? ReadOnly { get; set; }

        public bool? AllowNulls { get; set; }

        public string DataFormatString { get; set; }

        public bool? FormatOnClient { get; set; }

        public bool? HtmlEncode { get; set; }

        public bool? AllowSorting { get; set; }

        public bool? AllowQBE { get; set; }

        public bool? OnDemand { get; set; }

        public string OnDemandStyle { get; set; }

        public string OnDemandHandler { get; set; }

        public string SourceFields { get; set; }

        public bool? Computed { get; set; }

        public string Formula { get; set; }

        public string DefaultExpression { get; set; }

        public string DataViewController { get; set; }

        public string DataViewView { get; set; }

        public string DataViewFilterFields { get; set; }

        public string DataViewFilterSource { get; set; }

        public string ItemsStyle { get; set; }

        public string ItemsDataController { get; set; }

        public string ItemsView { get; set; }

        public string ItemsDataValueField { get; set; }

        public string ItemsDataTextField { get; set; }

        public string ItemsCopy { get; set; }

        public string ItemsNewView { get; set; }

        public string ItemsTargetController { get; set; }

        public string ContextFields { get; set; }

        public bool? CausesCalculate { get; set; }

        public string Roles { get; set; }

        public string WriteRoles { get; set; }

        /// <summary>
        /// Editor has no FieldsDataField member, so the indexer can't read it.
        /// </summary>
        public string Editor { get; set; }

        /// <summary>
        /// HasFieldItems has no FieldsDataField member either.
        /// </summary>
        public bool? HasFieldItems { get; set; }

        /// <summary>
        /// Reads a field value from the base class under the member's name, for example
        /// "AllowNulls" for FieldsDataField.AllowNulls.
        /// </summary>
        public FieldValue this[FieldsDataField field]
        {
            get
            {
                return GetFieldValue(field.ToString());
            }
        }
    }
}

/*
 * Names the field settings whose changes the rules test. FieldsModel's indexer passes a member's
 * name to GetFieldValue, so each member must match a FieldsModel property name exactly.
 */
namespace PelneLia.Models
{
    /// <summary>
    /// Fields of a field record that the business rules test for changes.
    /// </summary>
    public enum FieldsDataField
    {
        Name,
        Type,
        Length,
        IsPrimaryKey,
        /// <summary>
        /// IsVirtual and Label are the two members whose FieldsModel setters also report the new
        /// value to the base class.
        /// </summary>
        IsVirtual,
        Label,
        ShowInSummary,
        ReadOnly,
        AllowNulls,
        DataFormatString,
        FormatOnClient,
        HtmlEncode,
        AllowSorting,
        AllowQBE,
        OnDemand,
        OnDemandStyle,
        OnDemandHandler,
        SourceFields,
        Computed,
        Formula,
        DefaultExpression,
        DataViewController,
        DataViewView,
        DataViewFilterFields,
        DataViewFilterSource,
        ItemsStyle,
        ItemsDataController,
        ItemsView,
        ItemsDataValueField,
        ItemsDataTextField,
        ItemsCopy,
        ItemsNewView,
        ItemsTargetController,
        ContextFields,
        CausesCalculate,
        Roles,
        WriteRoles
    }
}

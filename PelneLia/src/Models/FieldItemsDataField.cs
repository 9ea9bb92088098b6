namespace PelneLia.Models
{
    /// <summary>
    /// Fields of a field item record that the business rules test for changes.
    /// </summary>
    public enum FieldItemsDataField
    {
        Value,
        Text
    }
}

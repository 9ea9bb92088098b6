namespace PelneLia.Models
{
    /// <summary>
    /// Fields of an action group record that the business rules test for changes.
    /// </summary>
    public enum ActionGroupsDataField
    {
        Id,
        Scope,
        HeaderText,
        Flat
    }
}

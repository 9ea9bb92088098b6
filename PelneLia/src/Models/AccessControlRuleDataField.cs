namespace PelneLia.Models
{
    /// <summary>
    /// Fields of an access control rule record that the business rules test for changes.
    /// </summary>
    public enum AccessControlRuleDataField
    {
        TriggerField,
        Where,
        Controller,
        Roles,
        Comment,
        Access,
        Enabled
    }
}

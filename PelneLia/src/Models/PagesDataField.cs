namespace PelneLia.Models
{
    /// <summary>
    /// Fields of a page record that the business rules test for changes.
    /// </summary>
    public enum PagesDataField
    {
        Type,
        Snippet,
        Template,
        Url,
        Controller,
        Title,
        Description,
        About,
        Roles,
        Generate,
        View,
        DataViewId,
        StartCommand,
        StartArgument,
        ShowActionButtons,
        PageSize,
        MultiSelect,
        Icon,
        Layout,
        CustomCssClass,
        Offline
    }
}

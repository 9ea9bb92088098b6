namespace PelneLia.Models
{
    /// <summary>
    /// Fields of an action record that the business rules test for changes.
    /// </summary>
    public enum ActionsDataField
    {
        CommandName,
        CommandArgument,
        Roles,
        CausesValidation,
        Data,
        WhenLastCommandName,
        WhenLastCommandArgument,
        WhenKeySelected,
        WhenTag,
        WhenView,
        WhenHRef,
        WhenClientScript,
        HeaderText,
        Description,
        Key,
        CssClass,
        Notify,
        ConfirmSurvey,
        ConfirmController,
        ConfirmView,
        ConfirmCommand,
        ConfirmArgument,
        ConfirmTitle,
        Confirmation
    }
}

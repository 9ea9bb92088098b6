namespace PelneLia.Models
{
    /// <summary>
    /// Fields of a controller record that the business rules test for changes.
    /// </summary>
    public enum ControllersDataField
    {
        ConflictDetection,
        ConnectionStringName,
        BlobAdapterConfig,
        Handler,
        GenerateDataAccessObjects,
        StatusBar
    }
}

namespace PelneLia.Handlers {
    /// <summary>
    /// The base of the app's generic handlers (Theme); they implement IHttpHandler themselves.
    /// </summary>
    public class GenericHandlerBase {
    }
}

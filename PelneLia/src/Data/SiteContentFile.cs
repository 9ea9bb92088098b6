namespace PelneLia.Data {
    /// <summary>
    /// A file of the site content (ApplicationServicesBase.ReadSiteContent).
    /// </summary>
    public class SiteContentFile {

        public string PhysicalName { get; set; }

        public string Text { get; set; }
    }
}

using PelneLia.Data;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of a container of a page.
    /// </summary>
    public class ContainersModel : BusinessObjectModel
    {
        public string Id { get; set; }

        public string Flow { get; set; }

        public bool? HasControls { get; set; }

        public bool? HasDataViews { get; set; }
    }
}

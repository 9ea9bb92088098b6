using PelneLia.Data;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of the studio: its version.
    /// </summary>
    public class StudioModel : BusinessObjectModel
    {
        public string Version { get; set; }
    }
}

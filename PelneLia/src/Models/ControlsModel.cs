using PelneLia.Data;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of a control placed in a page container.
    /// </summary>
    public class ControlsModel : BusinessObjectModel
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Container { get; set; }
    }
}

using PelneLia.Data;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of the installer: the builder's version.
    /// </summary>
    public class InstallerModel : BusinessObjectModel
    {
        public string Version { get; set; }
    }
}

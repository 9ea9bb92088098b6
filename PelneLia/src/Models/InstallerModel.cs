using PelneLia.Data;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of the installer.
    /// </summary>
    public class InstallerModel : BusinessObjectModel
    {
    }
}

using PelneLia.Data;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of a table of the project database.
    /// </summary>
    public class DbEntitiesModel : BusinessObjectModel
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Schema { get; set; }

        public string DisplayName { get; set; }
    }
}

/*
 * Holds one column of a project database table as a business object; the length and every flag are
 * nullable, so an unset value stays distinct from zero or false.
 */
using PelneLia.Data;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of a column of a table of the project database.
    /// </summary>
    public class DbColumnsModel : BusinessObjectModel
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public string DataType { get; set; }

        public int? Length { get; set; }

        public bool? PrimaryKey { get; set; }

        public bool? Identity { get; set; }

        public bool? AllowNulls { get; set; }

        public bool? ReadOnly { get; set; }

        public bool? AllowQBE { get; set; }

        public bool? OnDemand { get; set; }

        public bool? Computed { get; set; }

        public string Default { get; set; }
    }
}

/*
 * Holds one data controller's settings as plain properties, including the Has flags. The indexer
 * reads field values from the base class by ControllersDataField name. No setter here reports a
 * change to the base class.
 */
using PelneLia.Data;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of a data controller of the project.
    /// </summary>
    public class ControllersModel : BusinessObjectModel
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public string Label { get; set; }

        public string ConflictDetection { get; set; }

        public string ActionHandlerType { get; set; }

        public string ConnectionStringName { get; set; }

        public string DataFilterType { get; set; }

        public bool? GenerateDataAccessObjects { get; set; }

        public string Handler { get; set; }

        public string NativeSchema { get; set; }

        public string NativeTableName { get; set; }

        public string Plugin { get; set; }

        public string Text { get; set; }

        public string BlobAdapterConfig { get; set; }

        public string StatusBar { get; set; }

        public bool? HasCommands { get; set; }

        public bool? HasRules { get; set; }

        public bool? HasFields { get; set; }

        public bool? HasActions { get; set; }

        public bool? HasViews { get; set; }

        public bool? HasModel { get; set; }

        public string AccessControlRules { get; set; }

        /// <summary>
        /// The key is the enum member's name, so only the six names ConflictDetection,
        /// ConnectionStringName, BlobAdapterConfig, Handler, GenerateDataAccessObjects and
        /// StatusBar can be read this way.
        /// </summary>
        public FieldValue this[ControllersDataField field]
        {
            get
            {
                return GetFieldValue(field.ToString());
            }
        }
    }
}

using System;
using System.Collections.Generic;

namespace PelneLia.Handlers {
    /// <summary>
    /// The registry of blob fields. The studio's controllers have no database, so only the
    /// controller and field of a registration are kept: they name the download rule.
    /// </summary>
    public class BlobFactory {

        private static Dictionary<string, BlobFactory> _handlers = new Dictionary<string, BlobFactory>(StringComparer.OrdinalIgnoreCase);

        public string Field { get; private set; }

        public static void RegisterHandler(string key, string tableName, string fieldName, string[] keyFields, string text, string controller, string field) {
            _handlers[controller + "." + field] = new BlobFactory() {
                Field = field
            };
        }

        public static BlobFactory Find(string controller, string field) {
            BlobFactory handler = null;
            _handlers.TryGetValue(controller + "." + field, out handler);
            return handler;
        }
    }
}

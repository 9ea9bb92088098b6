/*
 * Lists the project's databases as a result set of at most one row and streams a database's schema
 * as a JSON download. GetData finds the request's project through
 * ProjectsBusinessRules.FindProject and checks its folder for Database.Schema.xml.
 */
using System.Collections.Generic;
using System.IO;

using PelneLia.Data;
using PelneLia.Handlers;
using PelneLia.Models;

namespace PelneLia.Rules {
    /// <summary>
    /// The project's one database, id "0" as the entities and columns name it, when the project has
    /// its Database.Schema.xml.
    /// </summary>
    public class DatabasesBusinessRules : SharedBusinessRules {

        [Rule("GetData")]
        public void GetDataImplementation(DatabasesModel instance) {
            List<DatabasesModel> databases = new List<DatabasesModel>();
            ProjectsModel project = ProjectsBusinessRules.FindProject();
            // No project in the request, or no schema file in its folder, leaves the list empty
            // instead of failing.
            if (project != null && File.Exists(Path.Combine(project.GetFullPath(), "Database.Schema.xml")))
                databases.Add(new DatabasesModel { Id = "0" });
            ResultSetArray = databases;
        }

        [Rule("downloadSchema")]
        public void downloadSchemaImplementation(DatabasesModel database) {
            BlobHandlerInfo.Current.Write(SelectFieldValue("Schema"), database.ReadSchemaFieldValusAsJson().ToString(), "application/json", "Database.Schema.json");
        }
    }
}

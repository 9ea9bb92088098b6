/*
 * Tests the /v2 REST resources of the shared Host against the Sample project copied under
 * Dir/builder. The constructor runs once for each test, since xUnit creates a new instance per
 * test, and it rewrites the MtStaff model file and the "mt" hierarchy and object YAML files. The
 * tests check model lists, items and definitions, downloads of settings, config and schema files,
 * and database entities and columns. Writes to models and database entities are shown to leave the
 * files unchanged. Find picks list items out of each answer's "collection" array.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelneLia.Tests
{
    [Collection("host")]
    public class ModelsTests
    {
        /// <summary>
        /// Base path of the entities in the Sample project's database "0".
        /// </summary>
        const string Db = "/v2/projects/Sample/databases/0/db-entities";

        readonly Host host;

        public ModelsTests(Host host)
        {
            this.host = host;
            // A model of our own (no details) next to the Sample's Orders model (with details).
            File.WriteAllText(Path.Combine(host.Project, "app", "controllers", "MtStaff.model.xml"),
                "<dataModel baseSchema=\"hr\" baseTable=\"Staff\" alias=\"S\" xmlns=\"urn:schemas-velsalia-com:data-model\"><columns/></dataModel>");
            WriteStudioFile("hierarchies", "name: mt\nlevels:\n  - name: Region\n");
            WriteStudioFile("objects", "name: mt\nproperties:\n  - name: Code\n    type: String\n");
        }

        void WriteStudioFile(string folder, string yaml)
        {
            // File.WriteAllText does not create folders, so the hierarchies and objects folders
            // must already exist under web/config/studio.
            File.WriteAllText(Path.Combine(host.Dir, "web", "config", "studio", folder, "mt.yaml"), yaml);
        }

        static JToken Find(JToken list, string key, string value)
        {
            // First throws if no item matches, which fails the test at the lookup.
            return list["collection"].First(m => (string)m[key] == value);
        }

        [Fact]
        public void ModelsListAndItemGiveSchemaTableAliasAndDetailsOr404()
        {
            var list = host.Json("GET", "/v2/projects/Sample/models");
            // schema, table and alias come from the attributes of the root element in
            // MtStaff.model.xml; it has an empty columns element and no details.
            var mine = Find(list.Item2, "name", "MtStaff");
            Assert.Equal("hr", (string)mine["baseSchema"]);
            Assert.Equal("Staff", (string)mine["baseTable"]);
            Assert.Equal("S", (string)mine["alias"]);
            Assert.False((bool)mine["hasDetails"]);
            Assert.True((bool)Find(list.Item2, "name", "Orders")["hasDetails"]);
            Assert.Equal("Staff", (string)host.Json("GET", "/v2/projects/Sample/models/MtStaff").Item2["baseTable"]);
            var unknown = host.Json("GET", "/v2/projects/Sample/models/MtNone");
            Assert.Equal(404, unknown.Item1);
            Assert.Equal("The 'MtNone' model does not exist in the project.", (string)unknown.Item2["error"]["message"]);
            // A name with the encoded characters '<' and '|' is answered as a missing model.
            Assert.Equal(404, host.Json("GET", "/v2/projects/Sample/models/Mt%3CStaff%7C").Item1);
        }

        // The file name of a download and its text.
        string[] Download(string path)
        {
            // Checks for 200 first, so a failed download stops here and not on a null header.
            var response = host.Send("GET", "/v2/projects/Sample/" + path);
            Assert.Equal(200, (int)response.StatusCode);
            // The file name from Content-Disposition has its quotes trimmed; the result is name,
            // media type and body text, in that order.
            return new[] { response.Content.Headers.ContentDisposition.FileName.Trim('"'), response.Content.Headers.ContentType.MediaType, response.Content.ReadAsStringAsync().Result };
        }

        [Fact]
        public void ProjectSettingsConfigAndDatabaseSchemaDownloadTheirFiles()
        {
            // Each download must match the project file's text exactly.
            Assert.Equal(new[] { "touch-settings.json", "application/json", host.ReadProjectFile("app/touch-settings.json") }, Download("settings"));
            Assert.Equal(new[] { "Project.Config.xml", "text/xml", host.ReadProjectFile("Project.Config.xml") }, Download("config"));
            // The Sample project has a single database, with id "0".
            Assert.Equal(new[] { "0" }, host.Json("GET", "/v2/projects/Sample/databases").Item2["collection"].Select(d => (string)d["id"]));
            var schema = Download("databases/0/schema");
            Assert.Equal("Database.Schema.json", schema[0]);
            // The schema is downloaded as JSON; its first table is Customers.
            Assert.Equal("Customers", (string)JObject.Parse(schema[2])["table"][0]["name"]);
            // nothing downloads the registered Themes
            Assert.Equal(404, host.Json("GET", "/v2/projects/Sample/themes").Item1);
        }

        [Fact]
        public void AProjectWithoutControllersHasNoModels()
        {
            // A Guid in the name keeps this project apart from others; only Project.Config.xml is
            // copied, so the project has no app/controllers folder.
            var name = "MtBare" + System.Guid.NewGuid().ToString("N");
            var dir = Path.Combine(host.Dir, "builder", "Projects", name);
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(host.Project, "Project.Config.xml"), Path.Combine(dir, "Project.Config.xml"));
            try
            {
                Assert.Equal(0, (int)host.Json("GET", "/v2/projects/" + name + "/models").Item2["count"]);
                Assert.Equal(404, host.Json("GET", "/v2/projects/" + name + "/models/Orders").Item1);
            }
            finally
            {
                // Deleted in finally, so the bare project does not show up in later project lists
                // even when an assertion fails.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ModelDefinitionDownloadsTheModelFile()
        {
            var response = host.Send("GET", "/v2/projects/Sample/models/MtStaff/definition");
            // The download is named after the model file, and its body is that file's XML.
            Assert.Equal("MtStaff.model.xml", response.Content.Headers.ContentDisposition.FileName.Trim('"'));
            Assert.Contains("baseTable=\"Staff\"", response.Content.ReadAsStringAsync().Result);
            Assert.Equal(404, host.Json("GET", "/v2/projects/Sample/models/Nope/definition").Item1);
        }

        [Fact]
        public void ModelWritesAnswerNotImplemented()
        {
            // POST, PATCH and DELETE each answer the not-implemented message for their command,
            // and the model file stays in place.
            Assert.Equal("'Models' Insert is not implemented", (string)host.Json("POST", "/v2/projects/Sample/models", new { name = "MtNew" }).Item2["error"]["message"]);
            Assert.Equal("'Models' Update is not implemented", (string)host.Json("PATCH", "/v2/projects/Sample/models/MtStaff", new { alias = "X" }).Item2["error"]["message"]);
            Assert.Equal("'Models' Delete is not implemented", (string)host.Json("DELETE", "/v2/projects/Sample/models/MtStaff").Item2["error"]["message"]);
            Assert.True(File.Exists(Path.Combine(host.Project, "app", "controllers", "MtStaff.model.xml")));
        }

        [Fact]
        public void DbEntitiesQualifyNamesOnlyAcrossSchemas()
        {
            var list = host.Json("GET", Db);
            // Table "Customers" has a plain id while "sales-Orders" joins schema and table with
            // "-"; both display names are schema-qualified.
            Assert.Equal("dbo.Customers", (string)Find(list.Item2, "id", "Customers")["displayName"]);
            Assert.Equal("sales.Orders", (string)Find(list.Item2, "id", "sales-Orders")["displayName"]);

            Assert.Equal("sales", (string)host.Json("GET", Db + "/sales-Orders").Item2["schema"]);

            // Without the schema prefix the sales table is not found.
            var unknown = host.Json("GET", Db + "/Orders");
            Assert.Equal(404, unknown.Item1);
            Assert.Equal("The 'Orders' entity does not exist in the '0' project database.", (string)unknown.Item2["error"]["message"]);
        }

        [Fact]
        public void DbColumnsGiveKeyIdentityNullsLengthDefault()
        {
            var list = host.Json("GET", Db + "/sales-Orders/db-columns");
            // Columns come back in the order of the table's definition.
            Assert.Equal(new[] { "OrderID", "CustomerID", "OrderDate", "Total", "Notes" }, list.Item2["collection"].Select(c => (string)c["name"]));
            var id = Find(list.Item2, "name", "OrderID");
            Assert.True((bool)id["primaryKey"]);
            Assert.True((bool)id["identity"]);
            Assert.False((bool)id["allowNulls"]);
            Assert.True((bool)Find(list.Item2, "name", "CustomerID")["allowNulls"]);
            Assert.False((bool)Find(list.Item2, "name", "Notes")["allowQBE"]);
            Assert.True((bool)Find(list.Item2, "name", "Total")["computed"]);
            Assert.False((bool)id["computed"]);

            // The default is given as the schema stores it, with its parentheses.
            Assert.Equal("(getdate())", (string)host.Json("GET", Db + "/sales-Orders/db-columns/OrderDate").Item2["default"]);
            Assert.Equal(5, (int)host.Json("GET", Db + "/Customers/db-columns/CustomerID").Item2["length"]);

            Assert.Equal(404, host.Json("GET", Db + "/sales-Orders/db-columns/Nope").Item1);
        }

        [Fact]
        public void DbEntityAndColumnWritesChangeNothing()
        {
            // The file text before the writes, kept for the equality check at the end.
            var schema = host.ReadProjectFile("Database.Schema.xml");
            // PATCH answers 200 but keeps the name "Customers"; DELETE answers 204 and POST 200,
            // yet City stays, Zip never appears and the schema file is unchanged.
            var update = host.Json("PATCH", Db + "/Customers", new { name = "Clients" });
            Assert.Equal(200, update.Item1);
            Assert.Equal("Customers", (string)update.Item2["name"]);
            Assert.Equal(204, host.Json("DELETE", Db + "/Customers/db-columns/City").Item1);
            Assert.Equal(200, host.Json("POST", Db + "/Customers/db-columns", new { name = "Zip" }).Item1);
            Assert.Equal(200, host.Json("GET", Db + "/Customers/db-columns/City").Item1);
            Assert.Equal(404, host.Json("GET", Db + "/Customers/db-columns/Zip").Item1);
            Assert.Equal(schema, host.ReadProjectFile("Database.Schema.xml"));
        }

        [Fact]
        public void HierarchiesListAndDownloadAsJson()
        {
            var list = host.Json("GET", "/v2/hierarchies");
            // Each list item links to itself by name under /v2/hierarchies.
            Assert.Equal("/v2/hierarchies/mt", (string)Find(list.Item2, "name", "mt")["_links"]["self"]["href"]);
            Assert.Equal(404, host.Json("GET", "/v2/hierarchies/mtnone").Item1);

            // The definition is the YAML file's content as JSON, so its levels list keeps the
            // "Region" name.
            Assert.Equal("Region", (string)host.Json("GET", "/v2/hierarchies/mt/definition").Item2["levels"][0]["name"]);
        }

        [Fact]
        public void ObjectsListAndDownloadAsJson()
        {
            var list = host.Json("GET", "/v2/objects");
            // Objects answer like hierarchies: a self link per item and 404 for an unknown name.
            Assert.Equal("/v2/objects/mt", (string)Find(list.Item2, "name", "mt")["_links"]["self"]["href"]);
            Assert.Equal(404, host.Json("GET", "/v2/objects/mtnone").Item1);

            // The definition is downloaded as "mt.json" in JSON form, with the YAML's property
            // type "String" kept.
            var response = host.Send("GET", "/v2/objects/mt/definition");
            Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("mt.json", response.Content.Headers.ContentDisposition.FileName.Trim('"'));
            Assert.Equal("String", (string)JToken.Parse(response.Content.ReadAsStringAsync().Result)["properties"][0]["type"]);
        }
    }
}

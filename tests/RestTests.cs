/*
 * Exercises the shared REST layer through the host: collections and items with self links, filter
 * expressions on fields, commands as POST path segments, write answers and Location headers,
 * authorization, CORS headers, and the installer endpoints. Tests that write create a controller
 * of their own through NewController, so the fixture controllers that read-only tests check stay
 * intact. PostForm sends multipart forms, Json parses a raw response body, and Filter turns a
 * filter expression into the names of the fields it matches. Several tests save studio.json or the
 * controllers cache and compare them afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelneLia.Tests
{
    /// <summary>
    /// Joining the "host" collection shares the fixture with PagesTests, and xUnit does not run
    /// tests of one collection in parallel.
    /// </summary>
    [Collection("host")]
    public class RestTests
    {
        const string Controllers = "/v2/projects/Sample/controllers";
        const string Fields = "/v2/projects/Sample/controllers/Customers/fields";

        readonly Host host;

        public RestTests(Host host)
        {
            this.host = host;
        }

        // A controller of this test's own, with a name no other test uses.
        string NewController()
        {
            // The "N" format drops the hyphens, so the name is "Rest" plus 8 hex characters, such
            // as "Rest3f9a0c1d".
            var name = "Rest" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The insert must answer 200 before any test relies on the controller.
            Assert.Equal(200, host.Json("POST", Controllers, new { name }).Item1);
            return name;
        }

        HttpResponseMessage PostForm(string path, params string[] nameValues)
        {
            var form = new MultipartFormDataContent();
            // nameValues are name/value pairs. The i + 1 < Length test skips an odd trailing name.
            for (var i = 0; i + 1 < nameValues.Length; i += 2)
                if (nameValues[i] == "parameters.data")
                    form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(nameValues[i + 1])), nameValues[i], "upload.bin");
                else
                    form.Add(new StringContent(nameValues[i + 1]), nameValues[i]);
            return host.Client.PostAsync(host.Url + path, form).Result;
        }

        static JObject Json(HttpResponseMessage response)
        {
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        string[] Filter(string filter)
        {
            // The filter is escaped so that quotes, spaces and % reach the server intact.
            var r = host.Json("GET", Fields + "?filter=" + Uri.EscapeDataString(filter));
            Assert.True(r.Item1 == 200, filter + ": " + r.Item2);
            // Names come back in collection order, not in the order the filter mentions them.
            return r.Item2["collection"].Select(f => (string)f["name"]).ToArray();
        }

        [Fact]
        public void GetAnswersCollectionAndItemWithSelfLinksAnd404ForNoRow()
        {
            var list = host.Json("GET", Controllers).Item2;
            // count must equal the number of items in the collection.
            Assert.Equal(list["collection"].Count(), (int)list["count"]);
            Assert.Equal(Controllers + "/Customers", (string)list["collection"].Single(c => (string)c["name"] == "Customers")["_links"]["self"]["href"]);
            Assert.Equal(Controllers + "/Customers", (string)host.Json("GET", Controllers + "/Customers").Item2["_links"]["self"]["href"]);
            // A name that matches no row answers 404 with the reason invalid_path, not an empty
            // item.
            var missing = host.Json("GET", Controllers + "/CustomersX");
            Assert.Equal(404, missing.Item1);
            Assert.Equal("invalid_path", (string)missing.Item2["error"]["reason"]);
        }

        [Fact]
        public void FilterNarrowsTheCollection()
        {
            Assert.Equal(new[] { "CustomerID" }, Filter("Name contains 'ID'"));
            Assert.Equal(new[] { "CompanyName" }, Filter("Name endsWith 'Name'"));
            Assert.DoesNotContain("Orders", Filter("Name startsWith 'C'"));
            Assert.Contains("Orders", Filter("DataFormatString is null"));
            Assert.Equal(new[] { "CustomerID" }, Filter("IsPrimaryKey"));
            Assert.Equal(new[] { "Orders" }, Filter("AllowNulls and Name startsWith 'O'"));
            // The order CustomerID, City follows the field order, so an or does not reorder
            // results.
            Assert.Equal(new[] { "CustomerID", "City" }, Filter("IsPrimaryKey or Name endsWith 'y'"));
            // Words in quotes are not names; an escaped quote does not end the text; backslashes go.
            Assert.Empty(Filter("Label contains 'x\\' or IsPrimaryKey or Name = \\'y'"));
            Assert.Equal(new[] { "CustomerID" }, Filter("Label = 'Customer\\#'"));
            // A value with % is used as given, without added wildcards.
            Assert.Equal(new[] { "City" }, Filter("Name contains 'C%y'"));
            // The in list gives Orders first, but CompanyName comes first in the answer because of
            // the field order.
            Assert.Equal(new[] { "CompanyName", "Orders" }, Filter("Name in ('Orders', 'CompanyName')"));
        }

        [Fact]
        public void FilterErrorsAnswer400WithTheBuildersMessage()
        {
            // Each entry holds the filter, then '|', then the exact message expected back. The
            // filters contain no '|'.
            foreach (var bad in new[] {
                "Bogus contains 'x'|Unexpected field 'Bogus' is specified in the 'filter' parameter.",
                "Name contains 'x|Unclosed single quote in the 'filter' parameter.",
                "Name = @FltrExpParam0|Symbol '@' is not allowed in the 'filter' parameter.",
                // filters that the engine cannot evaluate
                "Name =|The filter ends too early.", "Name has 'x'|Unknown operator 'has' in the filter." })
            {
                var r = host.Json("GET", Fields + "?filter=" + Uri.EscapeDataString(bad.Split('|')[0]));
                Assert.Equal(400, r.Item1);
                Assert.Equal("invalid_argument", (string)r.Item2["error"]["reason"]);
                Assert.Equal(bad.Split('|')[1], (string)r.Item2["error"]["message"]);
            }
        }

        [Fact]
        public void PostInsertsPatchUpdatesAndDeleteDeletes()
        {
            var name = NewController();
            // PATCH answers with the updated item and its self link.
            var r = host.Json("PATCH", Controllers + "/" + name, new { connectionStringName = "RestConn" });
            Assert.Equal("RestConn", (string)r.Item2["connectionStringName"]);
            Assert.Equal(Controllers + "/" + name, (string)r.Item2["_links"]["self"]["href"]);
            // DELETE answers 200 with the deleted item's path as Location, and a later GET gives
            // 404.
            var deleted = host.Send("DELETE", Controllers + "/" + name);
            Assert.Equal(200, (int)deleted.StatusCode);
            Assert.Equal(Controllers + "/" + name, deleted.Headers.Location.OriginalString);
            Assert.Equal(404, host.Json("GET", Controllers + "/" + name).Item1);
        }

        [Fact]
        public void WritesAnswerTheItemUnderTheKeyTheRulesGaveIt()
        {
            var ctl = Controllers + "/" + NewController();
            // Both POSTs send the id r1.
            var rule = "{\"id\": \"r1\", \"type\": \"Sql\", \"commandName\": \"Insert\", \"script\": \"select 1\"}";
            host.Send("POST", ctl + "/rules", rule);
            // The second rule cannot keep r1, so it is stored as r2, and both the Location and the
            // self link use the key it was given.
            var r = host.Send("POST", ctl + "/rules", rule);
            Assert.Equal(ctl + "/rules/r2", r.Headers.Location.OriginalString);
            Assert.Equal(ctl + "/rules/r2", (string)Json(r)["_links"]["self"]["href"]);
            host.Send("POST", ctl + "/action-groups", "{\"id\": \"agTools\"}");
            // A PATCH that changes the id answers with the self link under the new id.
            var g = host.Json("PATCH", ctl + "/action-groups/agTools", new { id = "agNew" });
            Assert.Equal("agNew", (string)g.Item2["id"]);
            Assert.Equal(ctl + "/action-groups/agNew", (string)g.Item2["_links"]["self"]["href"]);
        }

        [Fact]
        public void CommandsArePostAndWritesNameTheirItem()
        {
            var name = NewController();
            // These snapshots prove that the refused requests below wrote nothing to either file.
            var studio = File.ReadAllText(Path.Combine(host.Dir, "builder", "studio.json"));
            var cache = host.ReadProjectFile("Controllers.Cache.xml");
            // A command segment used with GET answers 405.
            Assert.Equal(405, host.Json("GET", Controllers + "/" + name + "/rename").Item1);
            // Any command path refuses GET with the reason invalid_method.
            Assert.Equal("invalid_method", (string)host.Json("GET", "/v2/installer/execute").Item2["error"]["reason"]);
            // The collection refuses PATCH, PUT and DELETE with 405.
            foreach (var method in new[] { "PATCH", "PUT", "DELETE" })
                Assert.Equal(405, host.Json(method, Controllers, new { statusBar = "x" }).Item1);
            Assert.Equal(studio, File.ReadAllText(Path.Combine(host.Dir, "builder", "studio.json")));
            Assert.Equal(cache, host.ReadProjectFile("Controllers.Cache.xml"));
            // The controller still exists after every refused request.
            Assert.Equal(200, host.Json("GET", Controllers + "/" + name).Item1);
        }

        [Fact]
        public void CommandTakesParametersFromJsonOrFormAndAnswersLocation()
        {
            var name = NewController();
            // This body passes the parameters as JSON. The answer's Location and select give the
            // new name.
            var r = host.Send("POST", Controllers + "/" + name + "/rename", "{\"parameters\": {\"newIdentifier\": \"" + name + "J\"}}");
            Assert.Equal(Controllers + "/" + name + "J", r.Headers.Location.OriginalString);
            Assert.Equal(name + "J", (string)Json(r)["select"][0]);
            // A form field named "parameters.newIdentifier" maps to the same parameter as the JSON
            // body does.
            r = PostForm(Controllers + "/" + name + "J/rename", "parameters.newIdentifier", name + "F");
            Assert.Equal(Controllers + "/" + name + "F", r.Headers.Location.OriginalString);
            Assert.Equal(200, host.Json("GET", Controllers + "/" + name + "F").Item1);
        }

        [Fact]
        public void CommandSegmentMatchesTheRulesCommandNameAsAnchoredRegex()
        {
            var name = NewController();
            // commandName="^move$": any case matches, a longer word is no command.
            var move = host.Json("POST", Controllers + "/" + name + "/MOVE", "{\"parameters\": {\"data\": [{\"_links\": {\"self\": {\"href\": \"x\"}}}]}}");
            Assert.Equal(200, move.Item1);
            Assert.True((bool)move.Item2["refresh"]);
            // "moves" does not fully match the anchored pattern, so it is an unknown path segment
            // and answers 404.
            var other = host.Json("POST", Controllers + "/" + name + "/moves", "{}");
            Assert.Equal(404, other.Item1);
            Assert.Equal("The path segment 'moves' is not valid.", (string)other.Item2["error"]["message"]);
        }

        [Fact]
        public void LocalRequestsAndTheStudioTokenPass()
        {
            // The extra arguments to host.Send are header name/value pairs.
            Assert.Equal(200, (int)host.Send("GET", "/v2/installer", null, null, "Authorization", "Bearer velsalia-appstudio").StatusCode);
            // a request that a proxy on this machine forwarded is not local
            Assert.Equal(401, (int)host.Send("GET", "/v2/installer", null, null, "X-Forwarded-For", "192.0.2.7").StatusCode);
        }

        [Fact]
        public void RemoteRequestsWithoutATokenAnswer401WithCorsHeaders()
        {
            // The request goes through the host's remote URL with an Origin, but without a token.
            var request = new HttpRequestMessage(HttpMethod.Get, host.RemoteUrl() + "/v2/studio");
            request.Headers.Add("Origin", "http://localhost:3000");
            var r = host.Client.SendAsync(request).Result;
            Assert.Equal(401, (int)r.StatusCode);
            Assert.Equal("unauthorized", (string)Json(r)["error"]["reason"]);
            // CORS headers are added even to the 401, so a browser page can read the error.
            Assert.Equal("http://localhost:3000", r.Headers.GetValues("Access-Control-Allow-Origin").Single());
        }

        [Fact]
        public void CorsHeadersAnswerAnOriginAndOptions()
        {
            // The allowed Origin is echoed back. A request without Origin gets no CORS header.
            var r = host.Send("GET", "/v2/installer", null, null, "Origin", "http://localhost:3000");
            Assert.Equal("http://localhost:3000", r.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.False(host.Send("GET", "/v2/installer").Headers.Contains("Access-Control-Allow-Origin"));
            // only the pages of this host and of the local machine may read the answers
            Assert.False(host.Send("GET", "/v2/installer", null, null, "Origin", "http://example.com").Headers.Contains("Access-Control-Allow-Origin"));
            // A preflight OPTIONS request answers with the allowed methods, echoes the requested
            // headers and allows private-network access.
            r = host.Send("OPTIONS", "/v2/installer", null, null, "Origin", "http://localhost:3000",
                "Access-Control-Request-Headers", "authorization", "Access-Control-Request-Private-Network", "true");
            Assert.Equal("GET,POST,PUT,PATCH,DELETE,OPTIONS", r.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Equal("authorization", r.Headers.GetValues("Access-Control-Allow-Headers").Single());
            Assert.Equal("true", r.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
        }

        [Fact]
        public void InstallerAnswersTheBuilderVersion()
        {
            // The installer reports the builderVersion from studio.json as the version of its
            // first item.
            var version = (string)JObject.Parse(File.ReadAllText(Path.Combine(host.Dir, "builder", "studio.json")))["builderVersion"];
            Assert.Equal(version, (string)host.Json("GET", "/v2/installer").Item2["collection"][0]["version"]);
        }

        [Fact]
        public void InstallerLibraryStatusListsChangedFilesAndRecordsTheManifest()
        {
            var library = Path.Combine(host.Dir, "builder", "Library");
            // Premium is created so the test can show that libraryStatus removes it.
            Directory.CreateDirectory(Path.Combine(library, "Premium"));
            File.WriteAllText(Path.Combine(library, "same.txt"), "same");
            // same.txt matches its hash, so it is not listed. library.css and gone.txt do not
            // match and are listed in manifest order. open.txt is public and is not listed. The
            // Guid element makes the manifest differ on every run.
            var manifest = "<status><files><file name=\"same.txt\" public=\"false\" md5=\"" + Md5("same") + "\"/>"
                + "<file name=\"library.css\" public=\"false\" md5=\"x\"/><file name=\"gone.txt\" public=\"false\" md5=\"y\"/>"
                + "<file name=\"open.txt\" public=\"true\" md5=\"z\"/><i>" + Guid.NewGuid() + "</i></files></status>";
            var r = host.Json("POST", "/v2/installer/libraryStatus", new { parameters = new { manifest } });
            Assert.Equal(new[] { "library.css", "gone.txt" }, r.Item2["d"].Select(f => (string)f["name"]).ToArray());
            Assert.False(Directory.Exists(Path.Combine(library, "Premium")));
            // After the call, manifest.txt holds a single 32-character value.
            Assert.Equal(32, File.ReadAllText(Path.Combine(library, "manifest.txt")).Length);
        }

        static string Md5(string text)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        [Fact]
        public void InstallerExecuteWritesTheActionIntoStudioJson()
        {
            // args is sent as a JSON string and stored in studio.json as an object, so args.n
            // reads back as 7.
            Assert.Equal(200, host.Json("POST", "/v2/installer/execute", new { parameters = new { action = "restTest", args = "{\"n\": 7}" } }).Item1);
            var studio = JObject.Parse(File.ReadAllText(Path.Combine(host.Dir, "builder", "studio.json")));
            Assert.Equal("restTest", (string)studio["action"]);
            Assert.Equal(7, (int)studio["args"]["n"]);
        }

        [Fact]
        public void InstallerSaveStoresTheUploadUnderLibraryOrAnswersItsError()
        {
            // The name is a relative path under Library, and the folder "rest" is created for it.
            var r = PostForm("/v2/installer/save", "parameters.name", "rest/saved.txt", "parameters.data", "uploaded");
            Assert.True((bool)Json(r)["success"]);
            Assert.Equal("uploaded", File.ReadAllText(Path.Combine(host.Dir, "builder", "Library", "rest", "saved.txt")));
            // A name that climbs out of Library is refused with 500, and the message is checked
            // exactly.
            r = PostForm("/v2/installer/save", "parameters.name", "../../rest-out.txt", "parameters.data", "x");
            Assert.Equal(500, (int)r.StatusCode);
            Assert.Equal("Unable to save '../../rest-out.txt. The file name is not valid.", (string)Json(r)["error"]["message"]);
            // An installer is saved beside Library and started, which fails here.
            r = PostForm("/v2/installer/save", "parameters.name", "rest.msi", "parameters.data", "x");
            // The message starts with the save failure, and the .msi file still stays beside
            // Library.
            Assert.StartsWith("Unable to save 'rest.msi. ", (string)Json(r)["error"]["message"]);
            Assert.True(File.Exists(Path.Combine(host.Dir, "builder", "rest.msi")));
        }

        [Fact]
        public void InstallerWritesAreNotImplemented()
        {
            // Update, Insert and Delete each answer with a "not implemented" message naming the
            // operation.
            Assert.Equal("'Installer' Update is not implemented", (string)host.Json("PATCH", "/v2/installer/1", "{}").Item2["error"]["message"]);
            Assert.Equal("'Installer' Insert is not implemented", (string)host.Json("POST", "/v2/installer", "{}").Item2["error"]["message"]);
            Assert.Equal("'Installer' Delete is not implemented", (string)host.Json("DELETE", "/v2/installer/1", "{}").Item2["error"]["message"]);
        }
    }
}

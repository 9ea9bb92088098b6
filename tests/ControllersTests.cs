/*
 * Exercises the controllers endpoints of the Sample project through the shared host fixture, then
 * reads the project's files from disk to see where each write landed. A write should show up in
 * three places: the controller's XML under app/controllers, its entry in Controllers.Cache.xml,
 * and a transaction in Controllers.Log.xml. Reference rewriting also touches the page HTML files,
 * Application.Cache.xml and Application.Log.xml. AddReferences plants one reference of each kind
 * to a target controller, so rename and delete can be seen following them. The class is in the
 * "host" collection, which it shares with FieldsTests, and the project on disk persists between
 * tests. So each test inserts controllers under its own names and reads only the newest log
 * entries.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelneLia.Tests
{
    /// <summary>
    /// The controllers jobs at /v2/projects/Sample/controllers and the navigators under them. Tests that
    /// change controllers insert their own (Nav*), so the Sample's Customers and Orders stay as they are.
    /// </summary>
    [Collection("host")]
    public class ControllersTests
    {
        /// <summary>
        /// Item URLs append "/Name", navigators "/Name/fields", "/Name/rules" and so on, and
        /// collection commands "/move" or "/remove".
        /// </summary>
        const string Url = "/v2/projects/Sample/controllers";

        /// <summary>
        /// Controller elements in the files and in Controllers.Cache.xml are in this namespace, so
        /// every lookup must qualify names with C or it matches nothing.
        /// </summary>
        static readonly XNamespace C = "urn:schemas-velsalia-com:data-aquarium";

        /// <summary>
        /// Namespace of the page markup in Application.Cache.xml.
        /// </summary>
        static readonly XNamespace A = "urn:schemas-velsalia-com:data-aquarium-application";

        /// <summary>
        /// The fixture supplies Project, the project folder on disk, and Json and Send for
        /// requests. Json answers a pair: Item1 is the status and Item2 the parsed body.
        /// </summary>
        readonly Host host;

        public ControllersTests(Host host)
        {
            this.host = host;
        }

        /// <summary>
        /// Reads the file fresh on every call, so an assert sees what the server wrote after the
        /// last request.
        /// </summary>
        XDocument Load(string relativePath)
        {
            return XDocument.Load(Path.Combine(host.Project, relativePath));
        }

        /// <summary>
        /// The name is not checked, so an empty name gives ".xml" in the controllers folder; the
        /// move test relies on exactly that path.
        /// </summary>
        string ControllerFile(string name)
        {
            return Path.Combine(host.Project, "app", "controllers", name + ".xml");
        }

        /// <summary>
        /// Matches on the exact name attribute and returns null when absent. SingleOrDefault throws
        /// if two cache entries share the name, so a duplicate fails the test.
        /// </summary>
        XElement Cached(string name)
        {
            return Load("Controllers.Cache.xml").Root.Elements(C + "dataController").SingleOrDefault(e => (string)e.Attribute("name") == name);
        }

        /// <summary>
        /// Log transactions are unqualified elements, unlike the cache markup. Last throws on a log
        /// with no transactions.
        /// </summary>
        XElement LastLogEntry(string log)
        {
            return Load(log + ".Log.xml").Root.Elements("transaction").Last();
        }

        /// <summary>
        /// Fails unless the insert answers 200. It returns the name asked for, not the one the
        /// server gave, so callers must pass a name that is not yet taken.
        /// </summary>
        string Insert(string name)
        {
            var r = host.Json("POST", Url, new { name = name });
            Assert.Equal(200, r.Item1);
            return name;
        }

        /// <summary>
        /// The assert message carries the path and the server's body, so a wrong status shows the
        /// server's answer.
        /// </summary>
        JToken Post(string path, object body, int status = 200)
        {
            var r = host.Json("POST", path, body);
            Assert.True(r.Item1 == status, path + ": " + r.Item2);
            return r.Item2;
        }

        // Makes the referrer (file and cache), a page file and a page of Application.Cache.xml point at the target.
        void AddReferences(string target, string referrer, string page)
        {
            // Builds four references to the target, in this order: a Lookup items dataController,
            // an items targetController, a DataView field's dataView controller, and an action
            // confirmation whose first line is _controller=. The &#xA; parses to a newline.
            // Elements() yields the two children of the x wrapper; since they keep that parent,
            // each Add below copies them, letting the same sequence go into both file and cache.
            var markup = XElement.Parse(string.Format("<x><fields xmlns='{0}'><field name='Ref'><items style='Lookup' dataController='{1}' dataValueField='Id' /></field>" +
                "<field name='Tgt'><items dataController='Other' targetController='{1}' /></field>" +
                "<field name='Kids' type='DataView'><dataView controller='{1}' view='grid1' /></field></fields>" +
                "<actions xmlns='{0}'><actionGroup id='ag1'><action id='a1' commandName='Custom' confirmation='_controller={1}&#xA;_title=Pick' /></actionGroup></actions></x>", C, target)).Elements();
            // The referrer's file gets the markup appended after whatever the insert gave it.
            var file = XDocument.Load(ControllerFile(referrer));
            file.Root.Add(markup);
            file.Save(ControllerFile(referrer));
            var cache = Load("Controllers.Cache.xml");
            // The cache entry gets the same markup so both copies agree. Single fails if the
            // referrer is not cached.
            cache.Root.Elements(C + "dataController").Single(e => (string)e.Attribute("name") == referrer).Add(markup);
            cache.Save(Path.Combine(host.Project, "Controllers.Cache.xml"));
            // A page whose view is bound to the target through data-controller; rename must
            // rewrite this attribute and delete must drop it.
            File.WriteAllText(Path.Combine(host.Project, "app", "pages", page + ".html"),
                string.Format("<div id=\"{0}\" data-app-role=\"page\">\n<div id=\"view1\" data-controller=\"{1}\" data-view=\"grid1\"></div>\n</div>\n", page, target));
            var app = Load("Application.Cache.xml");
            // Ten past the highest existing index, e.g. a maximum of 40 gives 50, so the page
            // sorts after all others. Max throws if the cache has no pages.
            var index = app.Descendants(A + "page").Max(p => (int)p.Attribute("index")) + 10;
            app.Root.Element(A + "pages").Add(XElement.Parse(string.Format("<page xmlns='{0}' name='{1}' title='{1}' path='{1}' index='{2}' generate='Always' roles='*'>" +
                "<dataViews><dataView id='view1' controller='{3}' /></dataViews></page>", A, page, index, target)));
            app.Save(Path.Combine(host.Project, "Application.Cache.xml"));
        }

        [Fact]
        public void ListAndItemGiveTypeFlagsModelAndAccessControlRules()
        {
            // The Sample's own Customers and Orders are only read here, never changed.
            var r = host.Json("GET", Url);
            var customers = r.Item2["collection"].Single(c => (string)c["name"] == "Customers");
            var orders = r.Item2["collection"].Single(c => (string)c["name"] == "Orders");
            Assert.Equal("SQL", (string)customers["type"]);
            Assert.False((bool)customers["hasRules"]);
            Assert.True((bool)orders["hasRules"] && (bool)orders["hasFields"] && (bool)orders["hasViews"] && (bool)orders["hasActions"]);
            // the City rule names no controller; the CustomerID rule names Orders only
            Assert.Equal("City", (string)customers["accessControlRules"]);
            Assert.Equal("CustomerID", (string)orders["accessControlRules"]);
            // the item is read from the controller's file
            r = host.Json("GET", Url + "/Orders");
            // Unlike the list, the item is read from the file and adds the handler, hasCommands
            // and hasModel.
            Assert.Equal("SQL", (string)r.Item2["type"]);
            Assert.Equal("OrdersBusinessRules", (string)r.Item2["handler"]);
            Assert.True((bool)r.Item2["hasCommands"] && (bool)r.Item2["hasRules"] && (bool)r.Item2["hasModel"]);
            Assert.Equal("CustomerID", (string)r.Item2["accessControlRules"]);
            Assert.False((bool)host.Json("GET", Url + "/Customers").Item2["hasModel"]);
        }

        [Fact]
        public void InsertWritesAUniqueNameToTheFileTheLogAndTheCache()
        {
            Insert("NavIns");
            var r = host.Json("POST", Url, new { name = "navins" });
            // names compare without case; the name given keeps its own
            Assert.Equal("navins1", (string)r.Item2["name"]);
            // Both the file name and its root name attribute carry the unique name.
            Assert.Equal("navins1", (string)XDocument.Load(ControllerFile("navins1")).Root.Attribute("name"));
            Assert.NotNull(Cached("navins1"));
            // The insert is logged with kind Insert and the new name as its value.
            var entry = LastLogEntry("Controllers");
            Assert.Equal("Insert", (string)entry.Attribute("kind"));
            Assert.Equal("navins1", (string)entry.Element("value"));
            // A name climbing out of the controllers folder is refused with 400, and nothing is
            // written one level up.
            r = host.Json("POST", Url, new { name = "../NavOut" });
            Assert.Equal(400, r.Item1);
            Assert.False(File.Exists(Path.Combine(host.Project, "app", "NavOut.xml")));
        }

        [Fact]
        public void InsertWithoutANameTakesTheDefaultNameFirst()
        {
            // An empty name and a missing name both fall back to the default Controller, and the
            // second gets the suffix 1. The check on "1" shows the suffix is not appended to an
            // empty name.
            Assert.Equal(200, host.Json("POST", Url, new { name = "" }).Item1);
            Assert.Equal(200, host.Json("POST", Url, new { }).Item1);
            Assert.True(File.Exists(ControllerFile("Controller")) && File.Exists(ControllerFile("Controller1")));
            Assert.False(File.Exists(ControllerFile("1")));
            // Removes both so the default name is free again for the next insert without a name.
            host.Json("DELETE", Url + "/Controller");
            host.Json("DELETE", Url + "/Controller1");
        }

        [Fact]
        public void UpdateWritesTheFileTheCacheAndTheLog()
        {
            Insert("NavUpd");
            // The handler is sent as a bare class name, and the flag as a JSON boolean.
            Assert.Equal(200, host.Json("PATCH", Url + "/NavUpd", new { conflictDetection = "compareAllValues", connectionStringName = "Db2",
                blobAdapterConfig = "Field: Photo", handler = "MyRules", generateDataAccessObjects = true, statusBar = "grid1.*: Hello" }).Item1);
            // The same asserts run against the file and the cache entry.
            foreach (var controller in new[] { XDocument.Load(ControllerFile("NavUpd")).Root, Cached("NavUpd") })
            {
                Assert.Equal("compareAllValues", (string)controller.Attribute("conflictDetection"));
                Assert.Equal("Db2", (string)controller.Attribute("connectionStringName"));
                // The stored handler is qualified with the "Sample.Rules." prefix.
                Assert.Equal("Sample.Rules.MyRules", (string)controller.Attribute("handler"));
                // The boolean is stored as the lowercase text "true".
                Assert.Equal("true", (string)controller.Attribute("generateDataAccessObjects"));
                // blobAdapterConfig and statusBar are stored as child elements, not attributes.
                Assert.Equal("Field: Photo", (string)controller.Element(C + "blobAdapterConfig"));
                Assert.Equal("grid1.*: Hello", (string)controller.Element(C + "statusBar"));
            }
            var entry = LastLogEntry("Controllers");
            Assert.Equal("NavUpd", (string)entry.Element("target").Attribute("controller"));
            // One named value per property sent, in PascalCase; Assert.Equal on the sequence also
            // checks their order.
            Assert.Equal(new[] { "ConflictDetection", "ConnectionStringName", "BlobAdapterConfig", "Handler", "GenerateDataAccessObjects", "StatusBar" },
                entry.Elements("value").Select(v => (string)v.Attribute("name")));
        }

        [Fact]
        public void UpdatesOfTheSameControllerMergeIntoTheLastLogEntry()
        {
            // Two controllers, so the log can switch target between updates.
            Insert("NavLog1");
            Insert("NavLog2");
            host.Json("PATCH", Url + "/NavLog1", new { handler = "MyRules", conflictDetection = "compareAllValues" });
            // the same target joins the last entry; empty values clear the attributes
            host.Json("PATCH", Url + "/NavLog1", new { handler = "", generateDataAccessObjects = false, conflictDetection = "overwriteChanges" });
            // Re-read after both updates: the second PATCH should not have added a transaction.
            var log = Load("Controllers.Log.xml").Root.Elements("transaction").ToList();
            var entry = log.Last();
            Assert.Equal("NavLog1", (string)entry.Element("target").Attribute("controller"));
            // The entry before the merged one is NavLog2's insert, which proves the two updates of
            // NavLog1 became one transaction.
            Assert.Equal("Insert", (string)log[log.Count - 2].Attribute("kind"));
            // In a merged entry the later value replaces the earlier one.
            Assert.Equal("overwriteChanges", (string)entry.Elements("value").Single(v => (string)v.Attribute("name") == "ConflictDetection"));
            // An emptied property stays in the entry as an empty value element.
            Assert.True(entry.Elements("value").Single(v => (string)v.Attribute("name") == "Handler").IsEmpty);
            var file = XDocument.Load(ControllerFile("NavLog1")).Root;
            Assert.Null(file.Attribute("handler"));
            // Sending false for generateDataAccessObjects removes the attribute rather than
            // writing "false".
            Assert.Null(file.Attribute("generateDataAccessObjects"));
            // another target, then back: each starts its own entry
            host.Json("PATCH", Url + "/NavLog2", new { connectionStringName = "Db2" });
            host.Json("PATCH", Url + "/NavLog1", new { connectionStringName = "Db3" });
            log = Load("Controllers.Log.xml").Root.Elements("transaction").ToList();
            // The last three transactions alternate targets, so a change of target breaks the
            // merging.
            Assert.Equal(new[] { "NavLog1", "NavLog2", "NavLog1" }, log.Skip(log.Count - 3).Select(e => (string)e.Element("target").Attribute("controller")));
        }

        [Fact]
        public void WritesThatChangeNothingAddNoLogEntry()
        {
            // Concatenates the text of both logs, reading a missing file as empty, so the
            // before/after comparison also catches a log file being created.
            Func<string> logs = () => string.Concat(new[] { "Controllers", "Application" }.Select(l => Path.Combine(host.Project, l + ".Log.xml")).Select(f => File.Exists(f) ? File.ReadAllText(f) : ""));
            var before = logs();
            // PATCH on each unknown navigator must answer 404 without writing anything.
            foreach (var path in new[] { Url + "/Orders/action-groups/None", Url + "/Orders/action-groups/ag1/actions/None", Url + "/Orders/rules/None",
                Url + "/Orders/fields/None", Url + "/Orders/fields/CustomerID/field-items/9", "/v2/projects/Sample/pages/None", "/v2/projects/Sample/user-controls/None" })
                Assert.Equal(404, host.Json("PATCH", path, new { }).Item1);
            // createPage on an unknown page answers success false rather than an error status.
            Assert.False((bool)Post("/v2/projects/Sample/pages/None/createPage", null)["success"]);
            // The status is not checked here; only the unchanged logs matter.
            host.Send("DELETE", "/v2/projects/Sample/user-controls/None");
            Assert.Equal(before, logs());
        }

        [Fact]
        public void RenameMovesTheFileAndTheReferencesFollow()
        {
            Insert("NavRenA");
            Insert("NavRenB");
            AddReferences("NavRenA", "NavRenB", "navren");
            // The new name travels in parameters.newIdentifier, as the rename command's argument.
            Post(Url + "/NavRenA/rename", new { parameters = new { newIdentifier = "NavRenC" } });
            Assert.False(File.Exists(ControllerFile("NavRenA")));
            Assert.Equal("NavRenC", (string)XDocument.Load(ControllerFile("NavRenC")).Root.Attribute("name"));
            // The old cache entry goes, not just the file.
            Assert.Null(Cached("NavRenA"));
            // The references are checked in both copies, in the order AddReferences wrote them:
            // items[0] is the Lookup and items[1] the targetController.
            foreach (var referrer in new[] { XDocument.Load(ControllerFile("NavRenB")).Root, Cached("NavRenB") })
            {
                var items = referrer.Descendants(C + "items").ToList();
                Assert.Equal("NavRenC", (string)items[0].Attribute("dataController"));
                Assert.Equal("NavRenC", (string)items[1].Attribute("targetController"));
                Assert.Equal("NavRenC", (string)referrer.Descendants(C + "dataView").Single().Attribute("controller"));
                // Only the _controller line of the confirmation is rewritten; the newline after it
                // stays.
                Assert.StartsWith("_controller=NavRenC\n", (string)referrer.Descendants(C + "action").Single().Attribute("confirmation"));
            }
            Assert.Contains("data-controller=\"NavRenC\"", host.ReadProjectFile("app/pages/navren.html"));
            Assert.Equal("NavRenC", (string)Load("Application.Cache.xml").Descendants(A + "page").Single(p => (string)p.Attribute("name") == "navren").Descendants(A + "dataView").Single().Attribute("controller"));
            // The Controllers log records the rename under the old name, and the Application log
            // records RenameRefs with the old name, then the new one.
            var entry = LastLogEntry("Controllers");
            Assert.Equal("Rename", (string)entry.Attribute("kind"));
            Assert.Equal("NavRenA", (string)entry.Element("target").Attribute("controller"));
            entry = LastLogEntry("Application");
            Assert.Equal("RenameRefs", (string)entry.Attribute("kind"));
            Assert.Equal(new[] { "NavRenA", "NavRenC" }, entry.Elements("value").Select(v => (string)v));
            // a new name that leaves the controllers folder is refused, and nothing moves
            Assert.Equal("invalid_argument", (string)Post(Url + "/NavRenB/rename", new { parameters = new { newIdentifier = "../NavRenOut" } }, 400)["error"]["reason"]);
            Assert.True(File.Exists(ControllerFile("NavRenB")));
            Assert.False(File.Exists(Path.Combine(host.Project, "app", "NavRenOut.xml")));
        }

        [Fact]
        public void CopyAndMoveEnsureTheFieldsAndAnswerWhatToRefresh()
        {
            Insert("NavDrop");
            // The drop payload: the self link of the dragged item, here the OrderDate field of
            // Orders.
            var data = new { parameters = new { data = new[] { new { _links = new { self = new { href = Url + "/Orders/fields/OrderDate" } } } } } };
            foreach (var command in new[] { "copy", "move" })
                Assert.True((bool)Post(Url + "/NavDrop/" + command, data)["refresh"]);
            // Afterwards NavDrop has a fields element in its file and its cache entry.
            Assert.NotNull(XDocument.Load(ControllerFile("NavDrop")).Root.Element(C + "fields"));
            Assert.NotNull(Cached("NavDrop").Element(C + "fields"));
            // on the collection there is no controller to give fields to
            Post(Url + "/move", data);
            // No controller with an empty name is made, and no stray fields element appears at the
            // cache root.
            Assert.False(File.Exists(ControllerFile("")));
            Assert.Null(Load("Controllers.Cache.xml").Root.Element(C + "fields"));
        }

        [Fact]
        public void DeleteAndRemoveLeaveDeletedFilesAndClearTheReferences()
        {
            Insert("NavDelA");
            Insert("NavDelB");
            Insert("NavDelC");
            AddReferences("NavDelA", "NavDelB", "navdel");
            Assert.Equal(200, host.Json("DELETE", Url + "/NavDelA").Item1);
            Assert.False(File.Exists(ControllerFile("NavDelA")));
            // A deleted controller's file is kept with a ".deleted" suffix.
            Assert.True(File.Exists(ControllerFile("NavDelA") + ".deleted"));
            Assert.Null(Cached("NavDelA"));
            foreach (var referrer in new[] { XDocument.Load(ControllerFile("NavDelB")).Root, Cached("NavDelB") })
            {
                // The Lookup items lose both dataController and style.
                var lookup = referrer.Descendants(C + "items").First();
                Assert.Null(lookup.Attribute("dataController"));
                Assert.Null(lookup.Attribute("style"));
                // The dataView keeps its element and loses only its controller attribute.
                Assert.Null(referrer.Descendants(C + "dataView").Single().Attribute("controller"));
            }
            // The page's view div keeps its id and view and drops data-controller.
            Assert.Contains("<div id=\"view1\" data-view=\"grid1\"></div>", host.ReadProjectFile("app/pages/navdel.html"));
            // In Application.Cache.xml the page's dataView element is removed entirely.
            Assert.Empty(Load("Application.Cache.xml").Descendants(A + "page").Single(p => (string)p.Attribute("name") == "navdel").Descendants(A + "dataView"));
            // The Delete entry is found by its kind, not by its position in the log.
            var entry = Load("Controllers.Log.xml").Root.Elements("transaction").Last(e => (string)e.Attribute("kind") == "Delete");
            Assert.Equal("NavDelA", (string)entry.Element("target").Attribute("controller"));
            entry = LastLogEntry("Application");
            Assert.Equal("DeleteRefs", (string)entry.Attribute("kind"));
            Assert.Equal("NavDelA", (string)entry.Element("value"));
            // remove on the collection takes the controllers it is given
            var r = Post(Url + "/remove", new { parameters = new { data = new[] { new { _links = new { self = new { href = Url + "/NavDelC" } } } } } });
            Assert.Equal(Url + "/NavDelC", (string)r["refreshParent"][0]);
            Assert.True(File.Exists(ControllerFile("NavDelC") + ".deleted"));
            Assert.Null(Cached("NavDelC"));
            // a navigator over a controller that has no file answers 404
            Assert.Equal(404, host.Json("DELETE", Url + "/Nope").Item1);
        }

        [Fact]
        public void NavigatorMakesNewIdentifiersUnique()
        {
            Insert("NavUniq");
            // A second r1 becomes r2, and a rule sent with no id gets r101, as the expected list
            // shows.
            Post(Url + "/NavUniq/rules", new { id = "r1", commandName = "Insert" });
            Post(Url + "/NavUniq/rules", new { id = "r1", commandName = "Insert" });
            Post(Url + "/NavUniq/rules", new { commandName = "Insert" });
            var ids = XDocument.Load(ControllerFile("NavUniq")).Descendants(C + "rule").Select(e => (string)e.Attribute("id"));
            Assert.Equal(new[] { "r1", "r2", "r101" }, ids);
        }
    }
}

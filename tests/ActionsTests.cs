/*
 * Drives the project REST API for action groups, actions, business rules and access control rules
 * through the shared Host, then checks the result on disk rather than only in the replies. Call
 * sends each request and asserts its status. Controller loads the controller's own XML file and
 * its entry in Controllers.Cache.xml, so every write is checked in both copies. LastLogEntry reads
 * the newest transaction in Controllers.Log.xml, and AccessRules reads the rules list from
 * touch-settings.json. The constructor must run first, because the ActTests controller it inserts
 * is where every write test works.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelneLia.Tests
{
    /// <summary>
    /// Action groups, actions, business rules and access control rules. Reads use the Sample's Orders;
    /// writes go to the controller ActTests that the tests insert, so Customers and Orders stay as they are.
    /// </summary>
    [Collection("host")]
    public class ActionsTests
    {
        /// <summary>
        /// Base path of the Orders controller. The read tests rely on its fixture data: groups ag1
        /// and ag2, action a2, and rules r100 and r101.
        /// </summary>
        const string Orders = "/v2/projects/Sample/controllers/Orders";

        /// <summary>
        /// Base path of the ActTests controller, which the constructor inserts before any write
        /// test runs.
        /// </summary>
        const string Ctl = "/v2/projects/Sample/controllers/ActTests";

        /// <summary>
        /// Access control rules are not under a controller: the endpoint is project-wide and its
        /// data is the server.accessControlRules.rules list in app/touch-settings.json.
        /// </summary>
        const string Acr = "/v2/projects/Sample/access-control-rule";

        /// <summary>
        /// Namespace of the elements in controller files and the cache. Group, Rule and Controller
        /// must qualify names with it or they match nothing. The log's elements are read without
        /// it.
        /// </summary>
        static readonly XNamespace C = "urn:schemas-velsalia-com:data-aquarium";

        /// <summary>
        /// Kept static because xUnit makes a new instance for each test; an instance field would
        /// repeat the insert POST before every test.
        /// </summary>
        static bool created;

        /// <summary>
        /// Shared through the "host" collection fixture, so every test talks to the same running
        /// server and project folder.
        /// </summary>
        readonly Host host;

        public ActionsTests(Host host)
        {
            this.host = host;
            // Only the first instance built in a run inserts ActTests, and it requires a 200
            // reply.
            if (!created)
            {
                Assert.Equal(200, host.Json("POST", "/v2/projects/Sample/controllers", new { name = "ActTests" }).Item1);
                created = true;
            }
        }

        /// <summary>
        /// Asserts the status, 200 unless given, with a message that carries the method, path,
        /// status and reply body, so a failing request shows the server's answer. Returns the
        /// parsed body.
        /// </summary>
        JToken Call(string method, string path, object body = null, int status = 200)
        {
            var r = host.Json(method, path, body);
            Assert.True(r.Item1 == status, method + " " + path + ": " + r.Item1 + " " + r.Item2);
            return r.Item2;
        }

        /// <summary>
        /// Builds the selection body that the copy, move and remove endpoints read. For example,
        /// Data("/x", "/y") gives parameters.data = [{_links:{self:{href:"/x"}}},
        /// {_links:{self:{href:"/y"}}}].
        /// </summary>
        static object Data(params string[] hrefs)
        {
            return new { parameters = new { data = hrefs.Select(h => new { _links = new { self = new { href = h } } }) } };
        }

        /// <summary>
        /// Body for the rename endpoints: the wanted id goes in parameters.newIdentifier.
        /// </summary>
        static object NewId(string id)
        {
            return new { parameters = new { newIdentifier = id } };
        }

        /// <summary>ActTests in its file and in Controllers.Cache.xml.</summary>
        XElement[] Controller()
        {
            // The cache holds every controller. Single picks the one named ActTests and throws if
            // it is missing or appears twice.
            var cache = XDocument.Load(Path.Combine(host.Project, "Controllers.Cache.xml")).Root.Elements(C + "dataController").Single(e => (string)e.Attribute("name") == "ActTests");
            // File root first, cache entry second. Tests loop over both, so each assertion must
            // hold in the file and in the cache.
            return new[] { XDocument.Load(Path.Combine(host.Project, "app", "controllers", "ActTests.xml")).Root, cache };
        }

        static XElement Group(XElement controller, string id, string kind = "actionGroup")
        {
            // Descendants searches the whole tree, so nesting depth does not matter.
            // SingleOrDefault returns null for a missing id, which the delete tests rely on, and
            // throws on a duplicate id.
            return controller.Descendants(C + kind).SingleOrDefault(e => (string)e.Attribute("id") == id);
        }

        static XElement Rule(XElement controller, string id)
        {
            // Rules are found the same way as groups, by id, with the element name "rule".
            return Group(controller, id, "rule");
        }

        XElement LastLogEntry()
        {
            // Reloads the file on each call and takes the last transaction, which is the entry for
            // the most recent write.
            return XDocument.Load(Path.Combine(host.Project, "Controllers.Log.xml")).Root.Elements("transaction").Last();
        }

        string InsertGroup(string id)
        {
            // Returns the first selectIdentifier of the reply, which is the id the server actually
            // gave. It can differ from the requested id when that id is taken.
            return (string)Call("POST", Ctl + "/action-groups", new { id = id })["selectIdentifier"][0];
        }

        string CreateAction(string group)
        {
            // Sent with no body; the server chooses the new action's id and returns it.
            return (string)Call("POST", Ctl + "/action-groups/" + group + "/createAction")["selectIdentifier"][0];
        }

        string InsertRule(string id, string commandName)
        {
            // Every rule inserted here is a Sql rule with script "select 1". The requested id is
            // returned unchanged, so callers must use ids that are not already taken.
            Call("POST", Ctl + "/rules", new { id = id, type = "Sql", commandName = commandName, script = "select 1" });
            return id;
        }

        [Fact]
        public void ActionGroupsListAndItem()
        {
            var list = Call("GET", Orders + "/action-groups");
            // Only the first two ids are compared, so groups placed after ag1 and ag2 do not
            // affect the test.
            Assert.Equal(new[] { "ag1", "ag2" }, list["collection"].Select(g => (string)g["id"]).Take(2));
            var item = Call("GET", Orders + "/action-groups/ag2");
            Assert.Equal("Form", (string)item["scope"]);
            Assert.True((bool)item["hasActions"]);
            // An unknown group id answers 404, with "invalid_path" as the error reason.
            Assert.Equal("invalid_path", (string)Call("GET", Orders + "/action-groups/nope", null, 404)["error"]["reason"]);
        }

        [Fact]
        public void ActionGroupInsertMakesTheIdUniqueAndTheScopeCustom()
        {
            var first = InsertGroup("agIns");
            // The second insert asks for the same id. It must get a different one, and the group
            // it creates is marked with the Custom scope.
            var second = InsertGroup("agIns");
            Assert.Equal("agIns", first);
            Assert.NotEqual(first, second);
            foreach (var controller in Controller())
                Assert.Equal("Custom", (string)Group(controller, second).Attribute("scope"));
            // The log records the assigned id, not the requested one, in the value named
            // ActionGroupId.
            Assert.Equal(second, (string)LastLogEntry().Elements("value").Single(v => (string)v.Attribute("name") == "ActionGroupId"));
        }

        [Fact]
        public void ActionGroupUpdate()
        {
            var g = InsertGroup("agUpd");
            // The boolean flat ends up in the XML as the attribute text "true".
            Call("PATCH", Ctl + "/action-groups/" + g, new { headerText = "Tools", flat = true });
            foreach (var controller in Controller())
                Assert.Equal("true", (string)Group(controller, g).Attribute("flat"));
            // An update's log entry names the changed group in its target element.
            Assert.Equal(g, (string)LastLogEntry().Element("target").Attribute("actionGroup"));
        }

        [Fact]
        public void ActionGroupRenameRenamesTheFieldsOfStyleActions()
        {
            var g = InsertGroup("agRen");
            // Adds a field named after the group with itemsStyle Actions. The rename must rename
            // this field too; it is the last field, because it was just added.
            Call("POST", Ctl + "/fields", new { name = g, type = "String", itemsStyle = "Actions" });
            // Sent through host.Send rather than Call so the reply headers can be read: Location
            // points to the renamed group.
            var response = host.Send("POST", Ctl + "/action-groups/" + g + "/rename", JToken.FromObject(NewId("agRen2")).ToString());
            Assert.EndsWith("/action-groups/agRen2", response.Headers.Location.OriginalString);
            foreach (var controller in Controller())
            {
                Assert.NotNull(Group(controller, "agRen2"));
                Assert.Equal("agRen2", (string)controller.Element(C + "fields").Elements(C + "field").Last().Attribute("name"));
            }
            Assert.Equal("Rename", (string)LastLogEntry().Attribute("kind"));
        }

        [Fact]
        public void ActionGroupsCopyAndMoveWithinAndBetweenControllers()
        {
            var g1 = InsertGroup("agCp1");
            var g2 = InsertGroup("agCp2");
            var a = CreateAction(g1);
            // a group of Orders copied here, a group copied under a new id, g2 moved before g1
            var fromOrders = (string)Call("POST", Ctl + "/action-groups/copy", Data(Orders + "/action-groups/ag2"))["selectIdentifier"][0];
            // Copying a group of the same controller gives the copy a new id. The copy also holds
            // a copy of action a.
            var copy = (string)Call("POST", Ctl + "/action-groups/copy", Data(Ctl + "/action-groups/" + g1))["selectIdentifier"][0];
            // The group in the path is the target and the selected group is the one moved, so g2
            // ends up just before g1.
            Call("POST", Ctl + "/action-groups/" + g1 + "/move", Data(Ctl + "/action-groups/" + g2));
            // a group moved onto itself stays
            Call("POST", Ctl + "/action-groups/" + g1 + "/move", Data(Ctl + "/action-groups/" + g1));
            // an action copied and then moved from g1 into g2
            Call("POST", Ctl + "/action-groups/" + g2 + "/copy", Data(Ctl + "/action-groups/" + g1 + "/actions/" + a));
            // Moving a into the copy empties g1 and leaves the copy with two actions: its own copy
            // of a, and a itself.
            Call("POST", Ctl + "/action-groups/" + copy + "/move", Data(Ctl + "/action-groups/" + g1 + "/actions/" + a));
            foreach (var controller in Controller())
            {
                // Group ag2 of Orders holds two actions, and both come along with the
                // cross-controller copy.
                Assert.Equal(2, Group(controller, fromOrders).Elements(C + "action").Count());
                Assert.Equal(g1, (string)Group(controller, g2).ElementsAfterSelf().First().Attribute("id"));
                Assert.Single(Group(controller, g2).Elements(C + "action"));
                Assert.Empty(Group(controller, g1).Elements(C + "action"));
                Assert.Equal(2, Group(controller, copy).Elements(C + "action").Count());
            }
            // The last request was a move, which is logged with the kind PasteAndMove.
            Assert.Equal("PasteAndMove", (string)LastLogEntry().Attribute("kind"));
        }

        [Fact]
        public void ActionGroupsRemoveAndDelete()
        {
            var g1 = InsertGroup("agDel1");
            var g2 = InsertGroup("agDel2");
            // remove takes a selection and answers success. DELETE names a single item in its
            // path. Both remove the group from the file and the cache.
            Assert.True((bool)Call("POST", Ctl + "/action-groups/remove", Data(Ctl + "/action-groups/" + g1))["success"]);
            host.Send("DELETE", Ctl + "/action-groups/" + g2);
            foreach (var controller in Controller())
            {
                Assert.Null(Group(controller, g1));
                Assert.Null(Group(controller, g2));
            }
            Assert.Equal("Delete", (string)LastLogEntry().Attribute("kind"));
            // the data parameter must be a JSON/YAML object or array with items
            var error = Call("POST", Ctl + "/action-groups/remove", new { parameters = new { data = new object[0] } }, 500);
            Assert.Contains("'data' parameter", (string)error["error"]["message"]);
        }

        [Fact]
        public void ActionGroupCreateAction()
        {
            // the default id a100; making it unique is NavigatorMakesNewIdentifiersUnique's (ControllersTests)
            var g = InsertGroup("agNew");
            // In a fresh group the first action's id is a100. It gets the Custom command, and its
            // header text is the same as its id.
            Assert.Equal("a100", CreateAction(g));
            foreach (var controller in Controller())
            {
                var action = Group(controller, g).Element(C + "action");
                Assert.Equal("Custom", (string)action.Attribute("commandName"));
                Assert.Equal("a100", (string)action.Attribute("headerText"));
            }
            // The log's type attribute tells which kind of item changed.
            Assert.Equal("action", (string)LastLogEntry().Attribute("type"));
        }

        [Fact]
        public void ActionsListAndItem()
        {
            var list = Call("GET", Orders + "/action-groups/ag1/actions");
            // The second action of ag1 carries a confirmation title.
            Assert.Equal("Select a Customer", (string)list["collection"][1]["confirmTitle"]);
            var item = Call("GET", Orders + "/action-groups/ag2/actions/a2");
            // Action a2 reports that rules apply to it and that it causes validation.
            Assert.True((bool)item["hasRules"]);
            Assert.True((bool)item["causesValidation"]);
            Call("GET", Orders + "/action-groups/ag2/actions/nope", null, 404);
        }

        [Fact]
        public void ActionUpdateRebuildsTheConfirmation()
        {
            var g = InsertGroup("agAUpd");
            var a = CreateAction(g);
            // confirmController and confirmTitle are not stored on their own. They are folded into
            // one confirmation attribute of key=value lines, each ending in \n, with the
            // controller first.
            Call("PATCH", Ctl + "/action-groups/" + g + "/actions/" + a, new { headerText = "Go", confirmController = "Customers", confirmTitle = "Pick", causesValidation = false });
            foreach (var controller in Controller())
            {
                var action = Group(controller, g).Element(C + "action");
                Assert.Equal("_controller=Customers\n_title=Pick\n", (string)action.Attribute("confirmation"));
                Assert.Equal("false", (string)action.Attribute("causesValidation"));
            }
            Assert.Equal(a, (string)LastLogEntry().Element("target").Attribute("action"));
        }

        [Fact]
        public void ActionRename()
        {
            var g = InsertGroup("agARen");
            var a = CreateAction(g);
            // The rename reply carries the new id in output[0].
            var r = Call("POST", Ctl + "/action-groups/" + g + "/actions/" + a + "/rename", NewId("aRen"));
            Assert.Equal("aRen", (string)r["output"][0]);
            foreach (var controller in Controller())
                Assert.Equal("aRen", (string)Group(controller, g).Element(C + "action").Attribute("id"));
            // For a rename, the log's value attribute holds the new id.
            Assert.Equal("aRen", (string)LastLogEntry().Attribute("value"));
        }

        [Fact]
        public void ActionCopyAndMovePlaceBeforeTheTarget()
        {
            var g = InsertGroup("agAMov");
            var a1 = CreateAction(g);
            var a2 = CreateAction(g);
            var self = Ctl + "/action-groups/" + g + "/actions/";
            // a copy gets an id of its own
            var copy = (string)Call("POST", self + a1 + "/copy", Data(self + a2))["selectIdentifiers"][0];
            Assert.Equal("CopyBefore", (string)LastLogEntry().Attribute("kind"));
            // Moving a2 before a1 gives [copy, a2, a1]. The reply returns a2's id, which is
            // unchanged.
            Assert.Equal(a2, (string)Call("POST", self + a1 + "/move", Data(self + a2))["selectIdentifiers"][0]);
            // an action moved onto itself stays
            Call("POST", self + a1 + "/move", Data(self + a1));
            // A move within one group, even onto the item itself, is logged with the kind Before.
            Assert.Equal("Before", (string)LastLogEntry().Attribute("kind"));
            // an action of another group leaves it
            var g2 = InsertGroup("agAMov2");
            var b = CreateAction(g2);
            // Moving b in from g2 puts it just before a1, giving [copy, a2, moved, a1]. The test
            // uses the id from the reply instead of assuming b.
            var moved = (string)Call("POST", self + a1 + "/move", Data(Ctl + "/action-groups/" + g2 + "/actions/" + b))["selectIdentifiers"][0];
            foreach (var controller in Controller())
            {
                Assert.Equal(new[] { copy, a2, moved, a1 }, Group(controller, g).Elements(C + "action").Select(e => (string)e.Attribute("id")));
                Assert.Empty(Group(controller, g2).Elements(C + "action"));
            }
        }

        [Fact]
        public void ActionsRemoveAndDelete()
        {
            var g = InsertGroup("agADel");
            var a1 = CreateAction(g);
            var a2 = CreateAction(g);
            var self = Ctl + "/action-groups/" + g + "/actions/";
            // The first action goes through the selection-based remove, the second through DELETE.
            // The log's last target is therefore a2.
            Call("POST", self + "remove", Data(self + a1));
            host.Send("DELETE", self + a2);
            foreach (var controller in Controller())
                Assert.Empty(Group(controller, g).Elements(C + "action"));
            Assert.Equal(a2, (string)LastLogEntry().Element("target").Attribute("action"));
        }

        [Fact]
        public void ActionInsertAddsNothing()
        {
            var g = InsertGroup("agAIns");
            // the answer is the item written: there is none
            Call("POST", Ctl + "/action-groups/" + g + "/actions", new { id = "aIns", commandName = "New" }, 404);
            foreach (var controller in Controller())
                Assert.Empty(Group(controller, g).Elements(C + "action"));
        }

        [Fact]
        public void RulesListAndItem()
        {
            var list = Call("GET", Orders + "/rules")["collection"];
            // r100 is a C# code rule, while r101 is a Sql rule whose script language is the
            // SqlClient provider name.
            Assert.Equal("C#", (string)list.Single(r => (string)r["id"] == "r100")["scriptLanguage"]);
            Assert.Equal("System.Data.SqlClient", (string)list.Single(r => (string)r["id"] == "r101")["scriptLanguage"]);
            // fileName is relative to app/rules and uses the controller name as its folder.
            Assert.Equal("Orders/Orders.r100.cs", (string)Call("GET", Orders + "/rules/r100")["fileName"]);
            Assert.Equal("set @OrderDate = getdate()", (string)Call("GET", Orders + "/rules/r101")["script"]);
            // the rules of an action: those whose command matches the action's (a2 is Update)
            Assert.Equal(new[] { "r101" }, Call("GET", Orders + "/action-groups/ag2/actions/a2/rules")["collection"].Select(r => (string)r["id"]));
            Call("GET", Orders + "/rules/nope", null, 404);
        }

        [Fact]
        public void RuleInsert()
        {
            // An insert that gives no phase is stored with phase Execute, and the script becomes
            // the element's text.
            InsertRule("rIns", "Insert");
            foreach (var controller in Controller())
            {
                var rule = Rule(controller, "rIns");
                Assert.Equal("Execute", (string)rule.Attribute("phase"));
                Assert.Equal("select 1", rule.Value);
            }
            Assert.Equal("rule", (string)LastLogEntry().Attribute("type"));
        }

        [Fact]
        public void RuleUpdateReportsTheAffectedActions()
        {
            var g = InsertGroup("agRUpd");
            var a = CreateAction(g);
            InsertRule("rUpd", "Edit");
            // Changing the command to Custom makes the rule apply to the action CreateAction made,
            // whose command is Custom. That action's path must therefore appear among the children
            // to refresh.
            var item = Call("PATCH", Ctl + "/rules/rUpd", new { commandName = "Custom" });
            Assert.Contains(Ctl + "/action-groups/" + g + "/actions/" + a, item["_meta"]["result"]["refreshChildren"].Select(x => (string)x));
            foreach (var controller in Controller())
                Assert.Equal("Custom", (string)Rule(controller, "rUpd").Attribute("commandName"));
            Assert.Equal("rUpd", (string)LastLogEntry().Element("target").Attribute("rule"));
        }

        [Fact]
        public void RuleRename()
        {
            InsertRule("rRen", "Select");
            // The rename reply is an array; its element 3 holds the list of new ids.
            var r = Call("POST", Ctl + "/rules/rRen/rename", NewId("rRen2"));
            Assert.Equal("rRen2", (string)r[3][0]);
            foreach (var controller in Controller())
                Assert.NotNull(Rule(controller, "rRen2"));
            Assert.Equal("rRen2", (string)LastLogEntry().Attribute("value"));
        }

        [Fact]
        public void RulesCopyAndMoveWithinAndBetweenControllers()
        {
            InsertRule("rMov1", "Select");
            InsertRule("rMov2", "Select");
            // A rule copied from Orders keeps its script; the id it was given is read from element
            // 3 of the reply.
            var fromOrders = (string)Call("POST", Ctl + "/rules/copy", Data(Orders + "/rules/r101"))[3][0];
            var copy = (string)Call("POST", Ctl + "/rules/copy", Data(Ctl + "/rules/rMov1"))[3][0];
            // As with groups, the path names the target: rMov2 is moved before rMov1.
            Call("POST", Ctl + "/rules/rMov1/move", Data(Ctl + "/rules/rMov2"));
            // a rule moved onto itself stays
            Call("POST", Ctl + "/rules/rMov2/move", Data(Ctl + "/rules/rMov2"));
            foreach (var controller in Controller())
            {
                Assert.Equal("set @OrderDate = getdate()", Rule(controller, fromOrders).Value);
                Assert.NotNull(Rule(controller, copy));
                Assert.Equal("rMov1", (string)Rule(controller, "rMov2").ElementsAfterSelf().First().Attribute("id"));
            }
            Assert.Equal("Before", (string)LastLogEntry().Attribute("kind"));
        }

        [Fact]
        public void RulesRemoveAndDelete()
        {
            InsertRule("rDel1", "Select");
            InsertRule("rDel2", "Select");
            // The remove reply is an array whose first element is true.
            Assert.True((bool)Call("POST", Ctl + "/rules/remove", Data(Ctl + "/rules/rDel1"))[0]);
            host.Send("DELETE", Ctl + "/rules/rDel2");
            foreach (var controller in Controller())
            {
                Assert.Null(Rule(controller, "rDel1"));
                Assert.Null(Rule(controller, "rDel2"));
            }
            Assert.Equal("Delete", (string)LastLogEntry().Attribute("kind"));
        }

        [Fact]
        public void RuleStartDevTool()
        {
            // The tool is started without waiting for it to finish. The reply [true] only says the
            // request was accepted.
            Assert.True((bool)Call("POST", Orders + "/rules/r100/startDevTool")[0]);
            // The started program appends its command line to this log in the builder folder, so
            // the log shows what was launched.
            var log = Path.Combine(host.Dir, "builder", "velsalia.log");
            // the code joins the rule's file name with Windows separators (MONO_IOMAP finds it)
            var line = "-Develop " + host.Project + " -CodeFile " + Path.Combine(host.Project, "app", "rules", "Orders\\Orders.r100.cs");
            // Polls up to 50 times at 100 ms, about five seconds, until the expected command line
            // shows up in the log.
            for (var i = 0; i < 50 && !(File.Exists(log) && File.ReadAllText(log).Contains(line)); i++)
                Thread.Sleep(100);
            // Asserted again after the loop, so a timeout fails with the log's contents in the
            // message.
            Assert.Contains(line, File.ReadAllText(log));
            // r101 is a Sql rule without a code file
            Assert.Contains("code file does not exist", (string)Call("POST", Orders + "/rules/r101/startDevTool", null, 400)["error"]["message"]);
        }

        JToken[] AccessRules()
        {
            // The cast to JArray assumes the rules setting is a list; a single object would make
            // it throw.
            return ((JArray)JObject.Parse(host.ReadProjectFile("app/touch-settings.json")).SelectToken("server.accessControlRules.rules")).ToArray();
        }

        [Fact]
        public void AccessControlRulesListAndItem()
        {
            var list = Call("GET", Acr)["collection"];
            // The CustomerID rule belongs to the Orders controller.
            Assert.Equal("Orders", (string)list.Single(r => (string)r["id"] == "CustomerID")["controller"]);
            var city = Call("GET", Acr + "/City");
            // The City rule in the fixture denies access and is disabled.
            Assert.Equal("deny", (string)city["access"]);
            Assert.False((bool)city["enabled"]);
            Call("GET", Acr + "/nope", null, 404);
        }

        [Fact]
        public void AccessControlRuleInsertUpdateAndRename()
        {
            // New rules are appended, so the test checks the last item of the list.
            Call("POST", Acr, new { triggerField = "ActRegion", where = "Region = @Region" });
            Assert.Equal("Region = @Region", (string)AccessRules().Last()["where"]);
            Call("PATCH", Acr + "/ActRegion", new { roles = "Admins", access = "deny" });
            Assert.Equal("deny", (string)AccessRules().Last()["access"]);
            // The rename answers with a Location that uses the new trigger field. The roles set by
            // the PATCH before it are kept.
            var response = host.Send("POST", Acr + "/ActRegion/rename", JToken.FromObject(NewId("ActCountry")).ToString());
            Assert.EndsWith("/access-control-rule/ActCountry", response.Headers.Location.OriginalString);
            var rule = AccessRules().Last();
            Assert.Equal("ActCountry", (string)rule["triggerField"]);
            Assert.Equal("Admins", (string)rule["roles"]);
            // $auto picks a user field that no rule uses yet
            Call("POST", Acr, new { triggerField = "$auto", where = "$auto" });
            // With $auto, the server picks a user field that no rule uses yet. The where clause
            // then refers to it as a parameter starting with @BusinessRules_User.
            Assert.StartsWith("@BusinessRules_User", (string)AccessRules().Last()["where"]);
            // settings with a single rule written as an object are updated as a one-rule list
            var file = Path.Combine(host.Project, "app", "touch-settings.json");
            var settings = File.ReadAllText(file);
            var single = JObject.Parse(settings);
            // Replaces the rules list with its first element, so the settings hold a single rule
            // written as an object.
            single["server"]["accessControlRules"]["rules"] = single.SelectToken("server.accessControlRules.rules[0]");
            File.WriteAllText(file, single.ToString());
            try
            {
                // The lone rule's trigger field is read from the object form, so the test
                // addresses whichever rule came first.
                Call("PATCH", Acr + "/" + single.SelectToken("server.accessControlRules.rules.triggerField"), new { roles = "Single" });
                Assert.Equal("Single", (string)AccessRules().Single()["roles"]);
            }
            finally
            {
                // Writes back the saved text even if the assertions fail, so the other tests find
                // the full list again.
                File.WriteAllText(file, settings);
            }
        }

        [Fact]
        public void AccessControlRuleReadRightAfterAnUpdateSeesIt()
        {
            Call("POST", Acr, new { triggerField = "ActFresh", where = "1=1" });
            for (var i = 0; i < 50; i++)
            {
                // Each of 50 rounds PATCHes a new roles value and reads it back with a GET right
                // away. A stale read fails at the round where it happens.
                Assert.Equal("R" + i, (string)Call("PATCH", Acr + "/ActFresh", new { roles = "R" + i, access = "deny" })["roles"]);
                Assert.Equal("R" + i, (string)Call("GET", Acr + "/ActFresh")["roles"]);
            }
            host.Send("DELETE", Acr + "/ActFresh");
        }

        [Fact]
        public void AccessControlRulesMoveRemoveAndDelete()
        {
            Call("POST", Acr, new { triggerField = "ActMove", where = "1=1" });
            // the target in the selection stays where it is
            var r = Call("POST", Acr + "/CustomerID/move", Data(Acr + "/ActMove", Acr + "/CustomerID"));
            // The selection includes the target CustomerID itself. The target stays put and
            // ActMove goes before it; the reply's Parent list starts with ActMove.
            Assert.Equal("ActMove", (string)r["Parent"][0]);
            Assert.Equal(new[] { "ActMove", "CustomerID" }, AccessRules().Select(x => (string)x["triggerField"]).Take(2));
            Call("POST", Acr, new { triggerField = "ActDel", where = "1=1" });
            Call("POST", Acr + "/remove", Data(Acr + "/ActMove"));
            host.Send("DELETE", Acr + "/ActDel");
            // The check uses a prefix for ActMove, so any rule whose trigger field begins with
            // ActMove counts.
            Assert.DoesNotContain(AccessRules(), x => ((string)x["triggerField"]).StartsWith("ActMove") || (string)x["triggerField"] == "ActDel");
        }
    }
}

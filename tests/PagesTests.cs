/*
 * Drives the pages and user-controls endpoints of the Sample project over HTTP through the shared
 * host fixture, then checks each effect by re-reading the project's files. Call asserts the status
 * and hands back the JSON body. Page, UserControl and PageNames parse the cache file anew on every
 * call, so each assertion sees the state left by the request just before it. Log reads only the
 * tail of the transaction log, so a log check has to follow directly after the request it
 * describes. Tests that build pages create them first with CreateRootPage or CreateChildPage, and
 * then act on them.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelneLia.Tests
{
    /// <summary>
    /// Pages, containers, controls and user controls of the Sample project (Application.Cache.xml,
    /// logged to Application.Log.xml). Destructive jobs use pages and user controls named Pt*.
    /// </summary>
    [Collection("host")]
    public class PagesTests
    {
        /// <summary>
        /// Pages are reached both flat, as Url + "/" + name, and through the menu tree, as Url +
        /// "/root/parent/...".
        /// </summary>
        const string Url = "/v2/projects/Sample/pages";
        const string UcUrl = "/v2/projects/Sample/user-controls";
        /// <summary>
        /// Cache elements live in this default namespace, so every lookup in the cache must qualify
        /// names as A + "page". Log elements are queried without a namespace.
        /// </summary>
        static readonly XNamespace A = "urn:schemas-velsalia-com:data-aquarium-application";

        /// <summary>
        /// A single fixture instance is shared by the whole "host" collection. xUnit runs the tests
        /// of one collection one at a time, so the file checks here do not race other tests.
        /// </summary>
        readonly Host host;

        public PagesTests(Host host)
        {
            this.host = host;
        }

        /// <summary>
        /// Item1 of host.Json is the status and Item2 is the parsed body. The failure message
        /// carries the method, path, actual status and body, so a wrong answer shows what the
        /// server said. Status defaults to 200, so error cases must pass the expected code.
        /// </summary>
        JToken Call(string method, string path, object body = null, int status = 200)
        {
            var r = host.Json(method, path, body);
            Assert.True(r.Item1 == status, method + " " + path + ": " + r.Item1 + " " + r.Item2);
            return r.Item2;
        }

        /// <summary>
        /// Descendants searches at any depth, so nested child pages are found as well.
        /// SingleOrDefault gives null when no element of that kind has the name, which tests use to
        /// prove a deletion. It throws if two elements share the name.
        /// </summary>
        XElement Page(string name, string kind = "page")
        {
            return XDocument.Parse(host.ReadProjectFile("Application.Cache.xml")).Descendants(A + kind).SingleOrDefault(p => (string)p.Attribute("name") == name);
        }

        XElement UserControl(string name)
        {
            return Page(name, "userControl");
        }

        /// <summary>
        /// Names come in document order. Tests use Last and IndexOf on this array to check where
        /// the server placed a page.
        /// </summary>
        string[] PageNames()
        {
            return XDocument.Parse(host.ReadProjectFile("Application.Cache.xml")).Descendants(A + "page").Select(p => (string)p.Attribute("name")).ToArray();
        }

        /// <summary>The last n entries of Application.Log.xml, in order.</summary>
        XElement[] Log(int n)
        {
            // Skip(length - n) keeps the newest n entries, oldest first. With 10 transactions and
            // n = 2, it skips 8 and returns entries 9 and 10. If n exceeds the count, the negative
            // skip returns all entries.
            var all = XDocument.Parse(host.ReadProjectFile("Application.Log.xml")).Root.Elements("transaction").ToArray();
            return all.Skip(all.Length - n).ToArray();
        }

        static string Target(XElement t, string name)
        {
            // Gives null when the target element lacks the attribute.
            return (string)t.Element("target").Attribute(name);
        }

        static string Value(XElement t, string name)
        {
            // Returns the text of the one value element with that name attribute. It throws if
            // there are none or several.
            return (string)t.Elements("value").Single(v => (string)v.Attribute("name") == name);
        }

        static object Data(params string[] hrefs)
        {
            // This is the body shape that drop, copy, move and remove commands take. Data("/x")
            // serializes as {"parameters":{"data":[{"_links":{"self":{"href":"/x"}}}]}}.
            return new { parameters = new { data = hrefs.Select(h => new { _links = new { self = new { href = h } } }).ToArray() } };
        }

        static object NewName(string name, string type = "identifier")
        {
            // The type "identifier" changes the page name. The tests pass "text" to change the
            // menu text instead.
            return new { parameters = new { newIdentifier = name, identifierType = type } };
        }

        /// <summary>A top-level menu page of our own.</summary>
        void CreateRootPage(string name)
        {
            // Posting under root/parent with a name makes a top-level page. Only the 200 status is
            // checked.
            Call("POST", Url + "/root/parent/createPage", new { name = name });
        }

        /// <summary>A child of the page; its generated name.</summary>
        string CreateChildPage(string parent)
        {
            // No body is sent, so the server picks the name and returns it as the first entry of
            // selectIdentifiers.
            return (string)Call("POST", Url + "/" + parent + "/createPage")["selectIdentifiers"][0];
        }

        /// <summary>
        /// This test only reads pages of the Sample fixture and writes nothing.
        /// </summary>
        [Fact]
        public void PagesListAndItemGiveTypeMenuPathParentChildrenDataViewAndStyle()
        {
            var list = Call("GET", Url)["collection"];
            var customers = list.Single(p => (string)p["name"] == "Customers");
            var orders = list.Single(p => (string)p["name"] == "Orders");
            var home = list.Single(p => (string)p["name"] == "Home");
            Assert.True((bool)customers["hasChildren"]);
            Assert.Equal("Data", (string)orders["type"]);
            Assert.Equal("Customers", (string)orders["parent"]);
            // userPath joins the ancestor names with " / ".
            Assert.Equal("Customers / Orders", (string)orders["userPath"]);
            Assert.Equal("wideContent", (string)home["layout"]);
            var welcome = list.Single(p => (string)p["name"] == "Welcome");
            Assert.Equal("Snippet", (string)welcome["type"]);
            Assert.Equal("Welcome", (string)welcome["snippet"]);

            var item = Call("GET", Url + "/Orders");
            Assert.Equal("Orders", (string)item["controller"]);
            Assert.Equal("Grid", (string)item["viewType"]);
            // An unknown page answers 404 with the reason invalid_path rather than an empty item.
            Assert.Equal("invalid_path", (string)Call("GET", Url + "/PtNone", null, 404)["error"]["reason"]);
        }

        [Fact]
        public void TheTreeListsThePagesWhoseParentIsTheIdentifierAndAtTheRootThoseWithNone()
        {
            var root = Call("GET", Url + "/root/parent")["collection"];
            Assert.Contains(root, p => (string)p["name"] == "Customers");
            // No page at the root level may carry a parent, and the child Orders must not appear
            // there.
            Assert.DoesNotContain(root, p => (string)p["name"] == "Orders" || p["parent"].Type != JTokenType.Null);
            // Single() also proves that Orders is the only child of Customers.
            var under = Call("GET", Url + "/root/parent/Customers/parent")["collection"].Single();
            Assert.Equal("Orders", (string)under["name"]);
            // A self link found through the tree keeps the nested tree path, not the flat page
            // URL.
            Assert.Equal(Url + "/root/parent/Customers/parent/Orders", (string)under["_links"]["self"]["href"]);
        }

        [Fact]
        public void DroppingAControllerOrAUserControlOntoAPageMakesADataOrSnippetPage()
        {
            CreateRootPage("PtDropData");
            // Dropping a controller's href onto a page adds a data view, and the page's type then
            // reads as Data.
            Assert.True((bool)Call("POST", Url + "/PtDropData/move", Data("/v2/projects/Sample/controllers/Orders"))["success"]);
            var dataView = Page("PtDropData").Element(A + "dataViews").Element(A + "dataView");
            Assert.Equal("Orders", (string)dataView.Attribute("controller"));
            // The new data view gets the view grid1 and the container c101, since the request
            // names neither.
            Assert.Equal("grid1", (string)dataView.Attribute("view"));
            Assert.Equal("c101", (string)dataView.Attribute("container"));
            Assert.Equal("Data", (string)Call("GET", Url + "/PtDropData")["type"]);

            CreateRootPage("PtDropUc");
            // Dropping a user control's href adds a control element instead of a data view.
            Call("POST", Url + "/PtDropUc/move", Data(UcUrl + "/Welcome"));
            Assert.Equal("Welcome", (string)Page("PtDropUc").Element(A + "controls").Element(A + "control").Attribute("name"));
        }

        [Fact]
        public void CreatePageAtTheRootAddsItToTheMenuAndUnderAPageAsItsLastChild()
        {
            // The menu path is the name split before each capital, so "PtRoot" becomes "Pt Root".
            Assert.Equal("PtRoot", (string)Call("POST", Url + "/root/parent/createPage", new { name = "PtRoot" })["selectIdentifiers"][0]);
            var page = Page("PtRoot");
            Assert.Equal("Pt Root", (string)page.Attribute("path"));
            // A new top-level page is appended after every existing page in the cache.
            Assert.Equal("PtRoot", PageNames().Last());
            // Creating a page writes two transactions: the first records the Name, and the second
            // is of type Include.
            var log = Log(2);
            Assert.Equal("PtRoot", Value(log[0], "Name"));
            Assert.Equal("Include", (string)log[1].Attribute("type"));

            var first = CreateChildPage("PtRoot");
            var second = CreateChildPage("PtRoot");
            // A child's path is the parent's path, then " | ", then the child's own title.
            Assert.Equal("Pt Root | " + Page(second).Attribute("title").Value, (string)Page(second).Attribute("path"));
            var names = PageNames().ToList();
            // The second child goes directly after the first, so it becomes the last child.
            Assert.Equal(names.IndexOf(first) + 1, names.IndexOf(second));
            // The index steps by 10 between consecutive children. For example, index 10 is
            // followed by 20.
            Assert.Equal((int)Page(first).Attribute("index") + 10, (int)Page(second).Attribute("index"));
            // The log entry for the child names its parent page as the context.
            Assert.Equal("/page/PtRoot", Target(Log(1)[0], "context"));
        }

        [Fact]
        public void InsertCreatesAChildOfThePageNamedInTheBody()
        {
            CreateRootPage("PtIns");
            // A POST to the flat collection with a page name creates a child of that page, not a
            // page with that name.
            var child = (string)Call("POST", Url, new { name = "PtIns" })["selectIdentifiers"][0];
            Assert.Equal("PtIns", (string)Call("GET", Url + "/" + child)["parent"]);
            Assert.StartsWith("Pt Ins | ", (string)Page(child).Attribute("path"));
        }

        [Fact]
        public void UpdateWritesEachGivenPropertyAndLogsIt()
        {
            CreateRootPage("PtUpd");
            // All of these properties are sent in one PATCH, and each must land in the cache.
            var r = Call("PATCH", Url + "/PtUpd", new { title = "T", description = "D", about = "A", roles = "Admin", generate = "FirstTimeOnly", icon = "star", layout = "wideContent", customCssClass = "x", offline = true });
            // The answer adds the prefix "material-icon-" to the bare icon name.
            Assert.Equal("material-icon-star", (string)r["icon"]);
            var page = Page("PtUpd");
            Assert.Equal("T", (string)page.Attribute("title"));
            Assert.Equal("D", (string)page.Attribute("description"));
            Assert.Equal("A", (string)page.Element(A + "about"));
            Assert.Equal("Admin", (string)page.Attribute("roles"));
            Assert.Equal("FirstTimeOnly", (string)page.Attribute("generate"));
            // customStyle combines the icon, the layout ("wideContent" becomes "Wide") and the CSS
            // class, separated by spaces.
            Assert.Equal("material-icon-star Wide x", (string)page.Attribute("customStyle"));
            Assert.Equal("true", (string)page.Attribute("offline"));
            Assert.Equal("material-icon-star Wide x", Value(Log(1)[0], "CustomStyle"));
            // Setting offline to false removes the attribute rather than writing "false".
            Call("PATCH", Url + "/PtUpd", new { offline = false });
            Assert.Null(Page("PtUpd").Attribute("offline"));
        }

        [Fact]
        public void UpdateOfTheTypeConfiguresContentLinkSnippetAndDataPages()
        {
            CreateRootPage("PtContent");
            // A Content page keeps its template as an attribute.
            Assert.Equal("Content", (string)Call("PATCH", Url + "/PtContent", new { type = "Content", template = "tp" })["type"]);
            Assert.Equal("tp", (string)Page("PtContent").Attribute("template"));

            CreateRootPage("PtLink");
            Assert.Equal("Link", (string)Call("PATCH", Url + "/PtLink", new { type = "Link", url = "http://pt.example/a" })["type"]);
            Assert.Equal("http://pt.example/a", (string)Page("PtLink").Attribute("url"));

            CreateRootPage("PtSnippet");
            Assert.Equal("Snippet", (string)Call("PATCH", Url + "/PtSnippet", new { type = "Snippet", snippet = "Welcome" })["type"]);
            // A Snippet page places the named user control in container c101, and the log records
            // this as a Copy.
            var control = Page("PtSnippet").Element(A + "controls").Element(A + "control");
            Assert.Equal("Welcome", (string)control.Attribute("name"));
            Assert.Equal("c101", (string)control.Attribute("container"));
            Assert.Equal("Copy", (string)Log(1)[0].Attribute("kind"));

            CreateRootPage("PtData");
            // A Data page without a named view gets grid1. It is logged as a CopyRef and then as a
            // change aimed at the data view view1.
            var r = Call("PATCH", Url + "/PtData", new { type = "Data", controller = "Orders" });
            Assert.Equal("Data", (string)r["type"]);
            Assert.Equal("grid1", (string)r["view"]);
            var dataView = Page("PtData").Element(A + "dataViews").Element(A + "dataView");
            Assert.Equal("Orders", (string)dataView.Attribute("controller"));
            Assert.Equal("c101", (string)dataView.Attribute("container"));
            var log = Log(2);
            Assert.Equal("CopyRef", (string)log[0].Attribute("kind"));
            Assert.Equal("view1", Target(log[1], "dataView"));

            // This second PATCH sets data view options on the existing view. dataViewId renames
            // the view from view1 to view7, which the log records as the new value.
            r = Call("PATCH", Url + "/PtData", new { startCommand = "New", showActionButtons = "Top", pageSize = 5, multiSelect = true, dataViewId = "view7" });
            Assert.Equal(5, (int)r["pageSize"]);
            dataView = Page("PtData").Element(A + "dataViews").Element(A + "dataView");
            Assert.Equal("view7", (string)dataView.Attribute("id"));
            Assert.Equal("New", (string)dataView.Attribute("startCommandName"));
            Assert.Equal("true", (string)dataView.Attribute("multiSelect"));
            Assert.Equal("view7", (string)Log(1)[0].Attribute("value"));
        }

        [Fact]
        public void UpdateRefusesADuplicateUrlABlankControllerAndAnUnknownSnippet()
        {
            CreateRootPage("PtBad");
            CreateRootPage("PtBad2");
            // PtBad takes the URL first, so PtBad2 must fail when it asks for the same one.
            Call("PATCH", Url + "/PtBad", new { url = "http://pt.example/dup" });
            // The URL comparison ignores case, so the upper-case variant counts as a duplicate.
            var dup = Call("PATCH", Url + "/PtBad2", new { type = "Link", url = "HTTP://PT.example/DUP" }, 400);
            Assert.Contains("Duplicate URLs are not allowed", (string)dup["error"]["message"]);
            // The refused PATCH wrote nothing, not even the type.
            Assert.Null(Page("PtBad2").Attribute("url"));
            // A blank controller is refused with a message that names the Data page.
            var blank = Call("PATCH", Url + "/PtBad2", new { controller = "" }, 400);
            Assert.Equal("The 'controller' of the 'Data' page cannot be blank.", (string)blank["error"]["message"]);
            // An unknown snippet is refused, and so is a Content type sent without a template.
            Call("PATCH", Url + "/PtBad2", new { type = "Snippet", snippet = "PtNoSuch" }, 400);
            Call("PATCH", Url + "/PtBad2", new { type = "Content" }, 400);
            // None of the refused Snippet attempts left a controls element behind.
            Assert.Null(Page("PtBad2").Element(A + "controls"));
        }

        [Fact]
        public void ARefusedUpdateLeavesNoTrace()
        {
            CreateRootPage("PtGhost");
            CreateRootPage("PtGhostUrl");
            Call("PATCH", Url + "/PtGhostUrl", new { url = "http://pt.example/ghost" });
            // The title is valid, but the URL clashes, so the whole PATCH is refused and the title
            // must stay as it was.
            Call("PATCH", Url + "/PtGhost", new { title = "Ghost", url = "http://pt.example/ghost" }, 400);
            Assert.Equal("Pt Ghost", (string)Call("GET", Url + "/PtGhost")["title"]);
            // A later successful update on another page must not pick up leftovers from the
            // refused one.
            Call("PATCH", Url + "/PtGhostUrl", new { description = "D" });
            Assert.Equal("Pt Ghost", (string)Page("PtGhost").Attribute("title"));
            // The newest transaction lists only Url and Description, so no Title from the refused
            // PATCH was carried into it.
            Assert.Equal(new[] { "Url", "Description" }, Log(1)[0].Elements("value").Select(v => (string)v.Attribute("name")));
        }

        [Fact]
        public void RenameChangesTheNameOrTheMenuTextAndRefusesATakenName()
        {
            CreateRootPage("PtRen");
            var child = CreateChildPage("PtRen");
            // host.Send is used here instead of Call because the test needs the Location header of
            // the raw response.
            var r = host.Send("POST", Url + "/PtRen/rename", JToken.FromObject(NewName("PtRenamed")).ToString());
            Assert.NotNull(r.Headers.Location);
            Assert.NotNull(Page("PtRenamed"));
            Assert.Equal("PtRenamed", Value(Log(1)[0], "Name"));

            // The type "text" changes only the menu path and keeps the name. Children's paths
            // follow the new text.
            Call("POST", Url + "/PtRenamed/rename", NewName("Pt Menu", "text"));
            Assert.Equal("Pt Menu", (string)Page("PtRenamed").Attribute("path"));
            Assert.StartsWith("Pt Menu | ", (string)Page(child).Attribute("path"));
            Assert.Equal("Rename", (string)Log(1)[0].Attribute("kind"));

            // "home" clashes with the fixture page "Home", so names are compared without regard to
            // case. The answer still has status 200 and carries a message, and the page keeps its
            // name.
            var taken = Call("POST", Url + "/PtRenamed/rename", NewName("home"));
            Assert.Equal("That page name is already taken.", (string)taken["message"]);
            Assert.Equal("PtRenamed", (string)taken["selectIdentifiers"][0]);
            Assert.NotNull(Page("PtRenamed"));
        }

        [Fact]
        public void CopyMoveAndBeforePlaceThePageByTheTarget()
        {
            // copy: a copy under the target, the page stays
            CreateRootPage("PtCopyTo");
            CreateRootPage("PtCopy");
            // PtCopy is taken, so the copy gets the suffix "_1" and goes under the target. The
            // original stays at the root with its path.
            Assert.Equal("PtCopy_1", (string)Call("POST", Url + "/PtCopyTo/copy", Data(Url + "/root/parent/PtCopy"))["selectIdentifiers"][0]);
            Assert.Equal("Pt Copy To | Pt Copy", (string)Page("PtCopy_1").Attribute("path"));
            Assert.Equal("Pt Copy", (string)Page("PtCopy").Attribute("path"));
            Assert.Equal("CopyAfter", (string)Log(1)[0].Attribute("kind"));

            // move: the page with its children under the target
            CreateRootPage("PtMoveTo");
            CreateRootPage("PtMove");
            var child = CreateChildPage("PtMove");
            // Move answers with the source's tree href under "remove". Its children travel with
            // it.
            Assert.Equal(Url + "/root/parent/PtMove", (string)Call("POST", Url + "/PtMoveTo/move", Data(Url + "/root/parent/PtMove"))["remove"][0]);
            Assert.StartsWith("Pt Move To | Pt Move | ", (string)Page(child).Attribute("path"));
            var names = PageNames().ToList();
            // The moved page lands directly after the target in document order.
            Assert.Equal(names.IndexOf("PtMoveTo") + 1, names.IndexOf("PtMove"));
            Assert.Equal("MoveBefore", (string)Log(1)[0].Attribute("kind"));

            // before: ahead of the target at its level
            CreateRootPage("PtBeforeTo");
            // The target is a child, so "before" must bring PtBefore down to the target's level.
            var target = CreateChildPage("PtBeforeTo");
            CreateRootPage("PtBefore");
            Call("POST", Url + "/" + target + "/before", Data(Url + "/root/parent/PtBefore"));
            Assert.Equal("Pt Before To | Pt Before", (string)Page("PtBefore").Attribute("path"));
            names = PageNames().ToList();
            // PtBefore now sits directly ahead of the target in the cache.
            Assert.Equal(names.IndexOf(target) - 1, names.IndexOf("PtBefore"));
            Assert.Equal("CopyBefore", (string)Log(1)[0].Attribute("kind"));

            // before a nested target: the path is made unique among the target's siblings
            CreateRootPage("PtDup");
            // Copying first puts a page with the path "Pt Before To | Pt Dup" under PtBeforeTo.
            Call("POST", Url + "/PtBeforeTo/copy", Data(Url + "/root/parent/PtDup"));
            // Moving the original next to that copy would repeat the path, so " 1" is appended to
            // it.
            Call("POST", Url + "/" + target + "/before", Data(Url + "/root/parent/PtDup"));
            Assert.Equal("Pt Before To | Pt Dup 1", (string)Page("PtDup").Attribute("path"));
        }

        [Fact]
        public void MoveUpLeavesThePageWhereItIs()
        {
            CreateRootPage("PtUp");
            // The whole file text is saved so the test can show that moveUp changed nothing at
            // all.
            var before = host.ReadProjectFile("Application.Cache.xml");
            var r = Call("POST", Url + "/PtUp/moveUp");
            Assert.Equal("PtUp", (string)r["name"]);
            Assert.Equal(before, host.ReadProjectFile("Application.Cache.xml"));
        }

        [Fact]
        public void ExcludeFromMenuDropsThePathOfThePageAndItsChildrenAndIncludeGivesItBack()
        {
            CreateRootPage("PtMenu");
            var child = CreateChildPage("PtMenu");
            // Excluding a page drops the path of the page and of every descendant.
            Call("POST", Url + "/PtMenu/excludeFromMenu");
            Assert.Null(Page("PtMenu").Attribute("path"));
            Assert.Null(Page(child).Attribute("path"));
            // Both pages must still be the last two in the cache, so excluding does not reorder
            // them.
            Assert.Equal(new[] { "PtMenu", child }, PageNames().Skip(PageNames().Length - 2));
            Assert.Equal("Exclude", (string)Log(1)[0].Attribute("type"));

            // Including the page gives back a path equal to the page name, "PtMenu", not a path
            // split at the capitals.
            var r = Call("POST", Url + "/PtMenu/includeInMenu");
            Assert.Equal("PtMenu", (string)r["path"]);
            Assert.Equal("PtMenu", PageNames().Last());
            Assert.Equal("Include", (string)Log(1)[0].Attribute("type"));
        }

        [Fact]
        public void RemoveAndDeleteTakeThePageWithItsChildren()
        {
            CreateRootPage("PtDel");
            var child = CreateChildPage("PtDel");
            // DELETE on the tree path answers with that same path as Location, and it takes the
            // child with it.
            var r = host.Send("DELETE", Url + "/root/parent/PtDel");
            Assert.Equal(Url + "/root/parent/PtDel", r.Headers.Location.OriginalString);
            Assert.Null(Page("PtDel"));
            Assert.Null(Page(child));
            Assert.Equal("PtDel", Target(Log(1)[0], "page"));

            CreateRootPage("PtRem");
            child = CreateChildPage("PtRem");
            // remove is posted to the parent and lists the child's href. The answer tells the
            // client to refresh that entry.
            var removed = Call("POST", Url + "/root/parent/PtRem/remove", Data(Url + "/root/parent/PtRem/parent/" + child));
            Assert.Equal(Url + "/root/parent/PtRem/parent/" + child, (string)removed["refreshParent"][0]);
            Assert.Null(Page(child));
            Assert.NotNull(Page("PtRem"));
        }

        [Fact]
        public void ContainersListAndItemAndTheirWritesChangeNothing()
        {
            // Customers has exactly one container, which holds data views but no controls.
            var list = Call("GET", Url + "/Customers/containers");
            var c = list["collection"].Single();
            Assert.Equal("container1", (string)c["id"]);
            Assert.True((bool)c["hasDataViews"]);
            Assert.False((bool)c["hasControls"]);
            Assert.True((bool)Call("GET", Url + "/Welcome/containers/container1")["hasControls"]);
            Call("GET", Url + "/Customers/containers/PtNone", null, 404);

            // The cache is saved before the writes that follow, because each of them must leave
            // the cache unchanged.
            var before = host.ReadProjectFile("Application.Cache.xml");
            // The PATCH answers 200 but reports the old flow NewRow, not the requested Column.
            Assert.Equal("NewRow", (string)Call("PATCH", Url + "/Customers/containers/container1", new { flow = "Column" })["flow"]);
            // Inserting a container answers 404, and deleting one answers 204, yet neither touches
            // the cache.
            Call("POST", Url + "/Customers/containers", new { id = "PtC" }, 404);
            Assert.Equal(204, (int)host.Send("DELETE", Url + "/Customers/containers/container1").StatusCode);
            Assert.Equal(before, host.ReadProjectFile("Application.Cache.xml"));
        }

        [Fact]
        public void ControlsListAndItemAndTheirWritesChangeNothing()
        {
            // Controls are reached through their page and container.
            var path = Url + "/Welcome/containers/container1/controls";
            Assert.Equal("Welcome", (string)Call("GET", path)["collection"].Single()["name"]);
            Assert.Equal("container1", (string)Call("GET", path + "/control1")["container"]);
            Call("GET", path + "/PtNone", null, 404);

            var before = host.ReadProjectFile("Application.Cache.xml");
            // Just like the container writes, the PATCH returns the old name and the other writes
            // leave the file as it was.
            Assert.Equal("Welcome", (string)Call("PATCH", path + "/control1", new { name = "PtX" })["name"]);
            Call("POST", path, new { id = "PtX" }, 404);
            Assert.Equal(204, (int)host.Send("DELETE", path + "/control1").StatusCode);
            Assert.Equal(before, host.ReadProjectFile("Application.Cache.xml"));
        }

        [Fact]
        public void UserControlsListAndItemGiveTheFileOfTheControl()
        {
            // fileName is relative to the app folder, using forward slashes.
            var welcome = Call("GET", UcUrl)["collection"].Single(u => (string)u["name"] == "Welcome");
            Assert.Equal("controls/Welcome.html", (string)welcome["fileName"]);
            var item = Call("GET", UcUrl + "/Welcome");
            Assert.Equal("uc", (string)item["prefix"]);
            Assert.Contains("Sample", (string)item["body"]);
            Call("GET", UcUrl + "/PtNone", null, 404);
        }

        [Fact]
        public void UserControlInsertUpdateRenameAndDelete()
        {
            // A new user control gets generate="Always" and a default body that mentions its name.
            Call("POST", UcUrl, new { name = "PtUc" });
            var uc = UserControl("PtUc");
            Assert.Equal("Always", (string)uc.Attribute("generate"));
            Assert.Contains("This is <b>PtUc</b>.", (string)uc.Element(A + "body"));
            Assert.Equal("PtUc", Target(Log(1)[0], "userControl"));

            // The body change is logged as the Body value of the update.
            Call("PATCH", UcUrl + "/PtUc", new { generate = "FirstTimeOnly", body = "<p>pt</p>" });
            Assert.Equal("FirstTimeOnly", (string)UserControl("PtUc").Attribute("generate"));
            Assert.Equal("<p>pt</p>", Value(Log(1)[0], "Body"));

            // A taken name does not fail the request. It answers 200 with verifyResult, and the
            // comparison ignores case.
            Assert.Equal("That user control name is already taken.", (string)Call("POST", UcUrl + "/PtUc/rename", NewName("welcome"))["verifyResult"]);
            CreateRootPage("PtUcPage");
            // This page refers to PtUc, so the rename below has to update that reference.
            Call("PATCH", Url + "/PtUcPage", new { type = "Snippet", snippet = "PtUc" });
            // Renaming rewrites every page control that names the old control, and logs the new
            // name as its value.
            Call("POST", UcUrl + "/PtUc/rename", NewName("PtUc2"));
            Assert.Null(UserControl("PtUc"));
            Assert.Equal("PtUc2", (string)Page("PtUcPage").Descendants(A + "control").Single().Attribute("name"));
            Assert.Equal("PtUc2", (string)Log(1)[0].Attribute("value"));

            // Deleting the control also removes it from the pages that use it.
            var removed = host.Send("DELETE", UcUrl + "/PtUc2");
            Assert.Equal(UcUrl + "/PtUc2", removed.Headers.Location.OriginalString);
            Assert.Null(UserControl("PtUc2"));
            Assert.Empty(Page("PtUcPage").Descendants(A + "control"));
            Assert.Equal("Delete", (string)Log(1)[0].Attribute("kind"));
        }

        [Fact]
        public void StartDevToolStartsTheBuilderWithTheControlFileOrAnswersItsError()
        {
            // the control that the request names is the one started, not the first by name
            Call("POST", UcUrl, new { name = "ZzPtDev" });
            // A generate value is set before the tool is started.
            Call("PATCH", UcUrl + "/ZzPtDev", new { generate = "FirstTimeOnly" });
            // The code file must exist on disk, or startDevTool answers 400 as shown further down.
            var file = Path.Combine(host.Project, "app", "controls", "ZzPtDev.html");
            File.WriteAllText(file, "<div></div>");
            try
            {
                Assert.True((bool)Call("POST", UcUrl + "/ZzPtDev/startDevTool")["success"]);
                // the stand-in writes its command line when it runs
                var log = Path.Combine(host.Dir, "builder", "velsalia.log");
                // the code joins the control's file name with Windows separators (MONO_IOMAP finds it)
                var line = string.Format("-Develop {0} -CodeFile {1}", host.Project, Path.Combine(host.Project, "app", "controls\\ZzPtDev.html"));
                // The builder runs on its own, so the test polls for up to 50 × 100 ms (5 s) until
                // the expected line shows up.
                for (var i = 0; i < 50 && !(File.Exists(log) && File.ReadAllText(log).Contains(line)); i++)
                    System.Threading.Thread.Sleep(100);
                Assert.Contains(line, File.ReadAllText(log));

                // Removing the file turns the same request into a 400 with the error message
                // checked below.
                File.Delete(file);
                var error = Call("POST", UcUrl + "/ZzPtDev/startDevTool", null, 400);
                Assert.Equal("Unable to start the development tool. The code file does not exists.", (string)error["error"]["message"]);
            }
            finally
            {
                // The control is deleted in finally, so a failed assertion still leaves no ZzPtDev
                // behind.
                Call("DELETE", UcUrl + "/ZzPtDev");
            }
        }
    }
}

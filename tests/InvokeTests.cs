/*
 * Tests the /_invoke data services through the shared Host, and then the business-rule engine in
 * process. The HTTP tests post JSON to /_invoke/{method} and check rows, counts and error answers.
 * An Installer "execute" writes its action and args into builder/studio.json, and StudioConfig
 * reads that file back to see which action ran last. The in-process part builds a
 * ControllerConfiguration from inline XML with Config and runs TestRules on it. TestRules records
 * each rule it calls, so the order of phases and the effects of PreventDefault can be checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;
using PelneLia.Data;
using Xunit;

namespace PelneLia.Tests
{
    /// <summary>
    /// The data services of /_invoke over the studio's Studio, Installer and Hierarchies controllers
    /// (hierarchies "regions" and "sample"), and the engine's rules they rest on.
    /// </summary>
    [Collection("host")]
    public class InvokeTests
    {
        readonly Host host;

        public InvokeTests(Host host)
        {
            // Injected by xUnit from the "host" collection fixture.
            this.host = host;
        }

        // Other tests add hierarchies of their own: "regions" and "sample" are the names with an "e".
        static readonly string[] Ours = { "Name:%e%" };

        JObject StudioConfig()
        {
            // Read fresh on each call, because every Installer execute overwrites the file.
            return JObject.Parse(File.ReadAllText(Path.Combine(host.Dir, "builder", "studio.json")));
        }

        static object Value(string name, string value)
        {
            // A changed field as the services expect it; modified = true marks the value as
            // changed.
            return new { name, newValue = value, modified = true };
        }

        static object InstallerExecute(string action, string args = null)
        {
            // Runs the Installer's "execute" command on grid1, with the action and optional args
            // as parameter fields; args is null when omitted.
            return new { controller = "Installer", view = "grid1", commandName = "execute", values = new[] { Value("Parameters_Action", action), Value("Parameters_Args", args) } };
        }

        JToken Page(string controller, object request)
        {
            // Wraps a paging request in getpage for the controller's grid1 view.
            return host.Invoke("getpage", new { controller, view = "grid1", request });
        }

        static string[] Names(JToken page)
        {
            // Column 0 of each row, which for Hierarchies is Name.
            return page["Rows"].Select(r => (string)r[0]).ToArray();
        }

        // An error answer: its status and the ServiceRequestError's message.
        Tuple<int, string> Error(string method, object args)
        {
            var r = host.Json("POST", "/_invoke/" + method, args);
            // Reads the message under "d"; an unknown method answers its Message at top level, so
            // BadCallsAnswerErrors reads that case directly.
            return Tuple.Create(r.Item1, (string)r.Item2["d"]["Message"]);
        }

        [Fact]
        public void GetPageAnswersTheRowsOfTheSelectRulesSortedFilteredPagedAndCounted()
        {
            // Column 0 of the first row for the Studio and Installer controllers.
            Assert.Equal("1.0.0.0", (string)Page("Studio", new { pageSize = 10 })["Rows"][0][0]);
            Assert.Equal("8.9.0.0", (string)Page("Installer", new { pageSize = 10 })["Rows"][0][0]);
            // Filters take the form "Field:pattern"; sorted by Name ascending, "regions" comes
            // before "sample", and its Definition column is "{}".
            var hierarchies = Page("Hierarchies", new { pageSize = 10, sortExpression = "Name", filter = Ours });
            Assert.Equal(new[] { "Name", "Definition" }, hierarchies["Fields"].Select(f => (string)f["Name"]));
            Assert.Equal(new[] { "regions", "{}" }, hierarchies["Rows"][0].Select(v => (string)v));
            Assert.Equal("sample", (string)hierarchies["Rows"][1][0]);
            // Sorted descending gives sample, regions; pageIndex 1 with pageSize 1 is regions,
            // while TotalRowCount counts both filtered rows.
            var second = Page("Hierarchies", new { pageIndex = 1, pageSize = 1, sortExpression = "Name desc", filter = Ours, requiresRowCount = true });
            Assert.Equal(new[] { "regions" }, Names(second));
            Assert.Equal(2, (int)second["TotalRowCount"]);
            // "S%" matches the lower-case "sample", so the prefix match ignores case.
            var filtered = Page("Hierarchies", new { pageSize = 10, filter = new[] { "Name:S%" }, requiresRowCount = true });
            Assert.Equal(new[] { "sample" }, Names(filtered));
            Assert.Equal(1, (int)filtered["TotalRowCount"]);
            // A pattern starting with "=" asks for an exact value.
            Assert.Equal(new[] { "regions" }, Names(Page("Hierarchies", new { pageSize = 10, filter = new[] { "Name:=regions" } })));
            // syncKey moves to the page that holds the row: regions, sample with one row per page
            // puts sample at index 1; no row count was asked for, so TotalRowCount is -1.
            var synced = Page("Hierarchies", new { pageSize = 1, sortExpression = "Name", filter = Ours, syncKey = new[] { "sample" } });
            Assert.Equal(1, (int)synced["PageIndex"]);
            Assert.Equal(new[] { "sample" }, Names(synced));
            Assert.Equal(-1, (int)synced["TotalRowCount"]);
        }

        [Fact]
        public void GetPageListAnswersAPagePerRequest()
        {
            // One call carries two requests; the answers come back in request order, each naming
            // its controller.
            var pages = host.Invoke("getpagelist", new { requests = new object[] {
                new { controller = "Studio", view = "grid1", pageSize = 10 },
                new { controller = "Hierarchies", view = "grid1", pageSize = 10, filter = new[] { "Name:r%" } } } });
            Assert.Equal(new[] { "Studio", "Hierarchies" }, pages.Select(p => (string)p["Controller"]));
            Assert.Equal(new[] { "regions" }, Names(pages[1]));
        }

        [Fact]
        public void GetListOfValuesAnswersTheDistinctFilteredValues()
        {
            // Other tests' hierarchies are in the list too, so only the relative order of the two
            // names is checked.
            var all = host.Invoke("getlistofvalues", new { controller = "Hierarchies", view = "grid1", request = new { fieldName = "Name" } }).Select(v => (string)v).ToList();
            Assert.True(all.IndexOf("regions") >= 0 && all.IndexOf("regions") < all.IndexOf("sample"));
            var filtered = host.Invoke("getlistofvalues", new { controller = "Hierarchies", view = "grid1", request = new { fieldName = "Name", filter = new[] { "Name:s%" } } });
            Assert.Equal(new[] { "sample" }, filtered.Select(v => (string)v));
        }

        [Fact]
        public void GetCompletionListAnswersAtMostCountValuesWithThePrefix()
        {
            // "SA" finds "sample" regardless of case; an empty prefix with count 1 gives one
            // value; a contextKey without view and field is a server error.
            Assert.Equal(new[] { "sample" }, host.Invoke("getcompletionlist", new { prefixText = "SA", count = 5, contextKey = "Hierarchies,grid1,Name" }).Select(v => (string)v));
            Assert.Single(host.Invoke("getcompletionlist", new { prefixText = "", count = 1, contextKey = "Hierarchies,grid1,Name" }));
            Assert.Equal(500, Error("getcompletionlist", new { prefixText = "s", count = 5, contextKey = "Hierarchies" }).Item1);
        }

        [Fact]
        public void ExecuteRunsTheInstallersExecuteRule()
        {
            // The args travel as the Parameters_Args string, so the rule has to parse that JSON
            // before writing file "a.zip" into studio.json.
            var result = host.Invoke("execute", new { controller = "Installer", view = "grid1", args = InstallerExecute("install", "{\"file\":\"a.zip\"}") });
            Assert.Empty(result["Errors"]);
            Assert.Equal("install", (string)StudioConfig()["action"]);
            Assert.Equal("a.zip", (string)StudioConfig()["args"]["file"]);
            // Malformed args return the parser's message in Errors inside a 200 answer, and
            // studio.json still holds "install" from before.
            var bad = host.Invoke("execute", new { controller = "Installer", view = "grid1", args = InstallerExecute("x", "{bad") });
            Assert.StartsWith("Unexpected end", (string)bad["Errors"][0]);
            Assert.Equal("install", (string)StudioConfig()["action"]);
        }

        [Fact]
        public void ExecuteListRunsEachAction()
        {
            // Both actions run in order, so the file ends with the second one.
            var results = host.Invoke("executelist", new { requests = new[] { InstallerExecute("first"), InstallerExecute("second") } });
            Assert.Equal(2, results.Count());
            Assert.Equal("second", (string)StudioConfig()["action"]);
        }

        [Fact]
        public void ExecuteAndGetPageExecutesThenAnswersThePage()
        {
            // rowCount asks for TotalRowCount, which is 1 row for the Installer page.
            var page = host.Invoke("executeandgetpage", new { args = InstallerExecute("repair"), pageSize = 10, rowCount = true });
            Assert.Equal("repair", (string)StudioConfig()["action"]);
            Assert.Equal("Installer", (string)page["Controller"]);
            Assert.Equal(1, (int)page["TotalRowCount"]);
            // An unhandled command is reported in Errors, not as an HTTP failure.
            var error = host.Invoke("executeandgetpage", new { args = new { controller = "Installer", view = "grid1", commandName = "Delete" } });
            Assert.Equal("'Installer' Delete is not implemented", (string)error["Errors"][0]);
        }

        [Fact]
        public void GetControllerListAnswersTheDefinitionsAsJson()
        {
            // The answer is a JSON string that is parsed again; XML attributes appear as "@name"
            // keys, and Definition is the second field.
            var list = JArray.Parse((string)host.Invoke("getcontrollerlist", new { controllers = new[] { "Studio", "Hierarchies" } }));
            Assert.Equal("Studio", (string)list[0]["dataController"]["@name"]);
            Assert.Equal("Definition", (string)list[1]["dataController"]["fields"]["field"][1]["@name"]);
            Assert.Equal("The controller 'Missing' does not exist.", Error("getcontrollerlist", new { controllers = new[] { "Missing" } }).Item2);
        }

        [Fact]
        public void CommitExecutesTheLogAndStopsAtTheFirstError()
        {
            // The Delete entry fails, so only two results come back, c3 never runs, and
            // studio.json keeps c1.
            var results = host.Invoke("commit", new { log = new object[] {
                InstallerExecute("c1"),
                new { controller = "Installer", view = "grid1", commandName = "Delete" },
                InstallerExecute("c3") } });
            Assert.Equal(2, results.Count());
            Assert.Empty(results[0]["Errors"]);
            Assert.Equal("'Installer' Delete is not implemented", (string)results[1]["Errors"][0]);
            Assert.Equal("c1", (string)StudioConfig()["action"]);
        }

        [Fact]
        public void BadCallsAnswerErrors()
        {
            // An unknown method gets 404 with a top-level Message, a GET gets 405 with the message
            // under "d", and a view name with a space gets 500.
            var unknown = host.Json("POST", "/_invoke/nosuchmethod", "{}");
            Assert.Equal(404, unknown.Item1);
            Assert.Equal("Method 'nosuchmethod' is not supported.", (string)unknown.Item2["Message"]);
            var get = host.Json("GET", "/_invoke/getpage");
            Assert.Equal(405, get.Item1);
            Assert.Equal("Method GET is not allowed.", (string)get.Item2["d"]["Message"]);
            var name = Error("getpage", new { controller = "Studio", view = "grid 1", request = new { pageSize = 10 } });
            Assert.Equal(Tuple.Create(500, "Invalid name 'grid 1'."), name);
        }

        // The engine in process: rule dispatch by phase and command, the model, PreventDefault.

        public class TestModel : BusinessObjectModel
        {
            public string Name { get; set; }

            /// <summary>
            /// Nullable, so a field that was not sent stays null and prints as empty in After's
            /// record.
            /// </summary>
            public int? Size { get; set; }
        }

        public class TestRules : BusinessRulesBase
        {
            /// <summary>
            /// Filled in the order the rules run, so the assertions check phase order.
            /// </summary>
            public List<string> Calls = new List<string>();

            /// <summary>
            /// Records Name, Size and whether the Size field value is marked Modified.
            /// </summary>
            [Rule("after")]
            public void After(TestModel m) { Calls.Add("after " + m.Name + " " + m.Size + " " + m.GetFieldValue("Size").Modified); }

            /// <summary>
            /// PreventDefault cancels the result, UpdateFieldValue sets Size in the result's
            /// values, and RESTfulResult is passed back on the result.
            /// </summary>
            [Rule("execute")]
            public void Execute(TestModel m) { Calls.Add("execute"); PreventDefault(); UpdateFieldValue("Size", 7); RESTfulResult = "done"; }

            /// <summary>
            /// Reads the field as "name" while the value is sent as "Name", so the lookup ignores
            /// case; changing the model here is seen by later phases.
            /// </summary>
            [Rule("before")]
            public void Before(TestModel m) { Calls.Add("before " + SelectFieldValue("name")); m.Name = "changed"; }

            /// <summary>
            /// Runs only when its command and argument match, which the two runs below tell apart.
            /// </summary>
            [Rule("other")]
            public void Other(TestModel m) { Calls.Add("other"); }
        }

        static ControllerConfiguration Config(string rules)
        {
            // The rule elements are put in a dataController named T in the configuration
            // namespace, so the XPath lookups find them.
            var xml = "<dataController name='T' xmlns='" + ControllerConfiguration.Namespace + "'><businessRules>" + rules + "</businessRules></dataController>";
            return new ControllerConfiguration(new XPathDocument(new StringReader(xml)));
        }

        [Fact]
        public void RulesRunByPhaseAndCommandAndPreventDefaultCancels()
        {
            // The "^G" rule matches "GO" in the first run; rules are declared After first, but
            // they run Before, Execute, After by phase.
            var config = Config("<rule id='after' commandName='go' phase='After'/><rule id='execute' commandName='^G' phase='Execute'/>" +
                "<rule id='before' commandName='go' commandArgument='a1' phase='Before'/><rule id='other' commandName='go' commandArgument='b' phase='Execute'/>" +
                "<rule id='other' commandName='stop' phase='Execute'/>");
            var rules = new TestRules();
            var result = new ActionResult();
            // "GO"/"A1" match "go"/"a1" without regard to case; "other" needs argument "b", so it
            // is skipped. After still runs after PreventDefault, and it sees "changed" from
            // Before. Its Size is empty and unmodified, because UpdateFieldValue changes the
            // result's values, not the model.
            rules.Run(config, new ActionArgs { CommandName = "GO", CommandArgument = "A1", Values = new[] { new FieldValue("Name", "n1") } }, result);
            Assert.Equal(new[] { "before n1", "execute", "after changed  False" }, rules.Calls);
            Assert.True(result.Canceled);
            Assert.Equal("done", result.RESTfulResult);
            Assert.Equal(7, result.Values.Single(v => v.Name == "Size").Value);

            rules = new TestRules();
            result = new ActionResult();
            // No CommandArgument is sent, so the "other" rule with argument "b" runs too. The
            // three-argument FieldValue gives the model Size 5, and After sees that value marked
            // Modified.
            rules.Run(config, new ActionArgs { CommandName = "go", Values = new[] { new FieldValue("Size", null, "5") } }, result);
            Assert.Contains("other", rules.Calls);
            Assert.Equal("after changed 5 True", rules.Calls.Last());
        }
    }
}

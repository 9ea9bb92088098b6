/*
 * Exercises the fields and field-items endpoints on controllers that each test creates for itself.
 * Define inserts a controller through the API, then overwrites its file and cache entry with given
 * markup, so every test starts from known XML. Both, Node and Check read the file and the cache
 * back and assert the same attribute in each. Log returns the newest transactions of
 * Controllers.Log.xml, and Data builds drop payloads from links. The Sample's Orders controller is
 * only read.
 */
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelneLia.Tests
{
    /// <summary>
    /// Fields and field items of a controller (Rules/FieldsBusinessRules.cs, Rules/FieldItemsBusinessRules.cs)
    /// on controllers of their own: each write shows in the controller file, Controllers.Cache.xml and Controllers.Log.xml.
    /// </summary>
    [Collection("host")]
    public class FieldsTests
    {
        /// <summary>
        /// Ends with a slash, so paths are appended without one.
        /// </summary>
        const string Api = "/v2/projects/Sample/controllers/";

        /// <summary>
        /// Controller markup namespace; Node binds it to the prefix c for XPath.
        /// </summary>
        static readonly XNamespace C = "urn:schemas-velsalia-com:data-aquarium";

        /// <summary>
        /// Fixture supplying requests, the project folder and ReadProjectFile.
        /// </summary>
        readonly Host host;

        public FieldsTests(Host host)
        {
            this.host = host;
        }

        /// <summary>Adds the controller through the API, then gives its file and cache entry the markup.</summary>
        void Define(string name, string body)
        {
            // The insert writes file, cache and log. The name must be unused, or the server stores
            // a suffixed name and the Single below finds no entry.
            Assert.Equal(200, host.Json("POST", "/v2/projects/Sample/controllers", new { name }).Item1);
            // The name and body are concatenated raw, so the body must be well-formed XML and the
            // name must need no escaping. The default namespace puts every child element in C.
            var xml = "<dataController name=\"" + name + "\" xmlns=\"urn:schemas-velsalia-com:data-aquarium\">" + body + "</dataController>";
            // Replaces the file the insert just wrote.
            File.WriteAllText(Path.Combine(host.Project, "app", "controllers", name + ".xml"), xml);
            var path = Path.Combine(host.Project, "Controllers.Cache.xml");
            var cache = XDocument.Load(path);
            // ReplaceWith swaps the cache entry for the same markup, so file and cache start
            // identical.
            cache.Root.Elements(C + "dataController").Single(e => (string)e.Attribute("name") == name).ReplaceWith(XElement.Parse(xml));
            cache.Save(path);
        }

        /// <summary>The controller in its file and in the cache.</summary>
        XElement[] Both(string name)
        {
            // Always answers two elements, file first, then cache. Single throws if the controller
            // is missing from the cache.
            var cache = XDocument.Parse(host.ReadProjectFile("Controllers.Cache.xml")).Root;
            return new[] {
                XDocument.Parse(host.ReadProjectFile("app/controllers/" + name + ".xml")).Root,
                cache.Elements(C + "dataController").Single(e => (string)e.Attribute("name") == name)
            };
        }

        /// <summary>
        /// XPath does not use a default namespace, so paths must write the prefix c, bound here to
        /// C. The first match is returned, or null, and Check would then throw on the null.
        /// </summary>
        static XElement Node(XElement root, string xpath)
        {
            var ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("c", C.NamespaceName);
            return root.XPathSelectElement(xpath, ns);
        }

        /// <summary>Asserts an attribute (null: absent) of the node at xpath in the file and the cache.</summary>
        void Check(string controller, string xpath, string attribute, string expected)
        {
            foreach (var root in Both(controller))
                Assert.Equal(expected, (string)Node(root, xpath).Attribute(attribute));
        }

        /// <summary>
        /// The last count transactions in file order. With five entries and a count of 2, this
        /// returns the fourth and then the fifth.
        /// </summary>
        XElement[] Log(int count)
        {
            return XDocument.Parse(host.ReadProjectFile("Controllers.Log.xml")).Root.Elements().Reverse().Take(count).Reverse().ToArray();
        }

        /// <summary>
        /// Text of the one value element with that name. Single throws if it is missing or
        /// repeated.
        /// </summary>
        static string Value(XElement transaction, string name)
        {
            return transaction.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).Single();
        }

        /// <summary>
        /// Each relative href is made absolute with Api, matching the links the server gives out.
        /// </summary>
        static object Data(params string[] hrefs)
        {
            return new { parameters = new { data = hrefs.Select(h => new { _links = new { self = new { href = Api + h } } }) } };
        }

        [Fact]
        public void FieldsListItemAndDataField()
        {
            // The list omits itemsNewView, which the item below includes.
            var list = host.Json("GET", Api + "Orders/fields");
            var lookup = list.Item2["collection"].Single(f => (string)f["name"] == "CustomerID");
            Assert.Equal("Customers", (string)lookup["itemsDataController"]);
            Assert.Null((string)lookup["itemsNewView"]);
            var item = host.Json("GET", Api + "Orders/fields/CustomerID");
            Assert.Equal("createForm1", (string)item.Item2["itemsNewView"]);
            Assert.Equal("CustomerID", (string)host.Json("GET", Api + "Orders/views/grid1/data-fields/CustomerID").Item2["name"]);
            Assert.Equal(404, host.Json("GET", Api + "Orders/fields/Nope").Item1);
            // a field that is no data field of the view
            Assert.Equal(404, host.Json("GET", Api + "Orders/views/grid1/data-fields/CustomerCompanyName").Item1);
        }

        [Fact]
        public void InsertField()
        {
            Define("FxIns", "<fields><field name=\"Amount\" type=\"Int32\"/></fields>");
            // FxIns already has Amount, so Amount becomes Amount1 and is appended second.
            var r = host.Json("POST", Api + "FxIns/fields", new { name = "Amount", type = "String", length = 10 });
            Assert.Equal("Amount1", (string)r.Item2["name"]);
            // the name is made unique; no command text makes the field virtual; the label is the pretty name
            Check("FxIns", "c:fields/c:field[2]", "name", "Amount1");
            Check("FxIns", "c:fields/c:field[2]", "length", "10");
            Check("FxIns", "c:fields/c:field[2]", "isVirtual", "true");
            Check("FxIns", "c:fields/c:field[2]", "label", "Amount 1");
            // The insert is logged with type field and the new name.
            var t = Log(1)[0];
            Assert.Equal("field", (string)t.Attribute("type"));
            Assert.Equal("Amount1", Value(t, "Name"));
        }

        [Fact]
        public void UpdateField()
        {
            Define("FxUpd", "<fields><field name=\"Amount\" type=\"String\" formatOnClient=\"false\"/></fields>");
            // Sends every field property at once; several are stored under other names or on child
            // elements.
            var r = host.Json("PATCH", Api + "FxUpd/fields/Amount", new {
                type = "Decimal", length = 12, isPrimaryKey = true, isVirtual = true, label = "Amt", showInSummary = true, readOnly = true,
                allowNulls = false, dataFormatString = "c", formatOnClient = true, htmlEncode = false, allowSorting = false, allowQBE = false,
                onDemand = true, onDemandStyle = "Link", onDemandHandler = "H1", sourceFields = "A,B", computed = true, formula = "1+1",
                defaultExpression = "0", dataViewController = "Orders", dataViewView = "grid1", dataViewFilterFields = "CustomerID",
                dataViewFilterSource = "X", itemsStyle = "Lookup", itemsDataController = "Customers", itemsView = "grid1",
                itemsDataValueField = "CustomerID", itemsDataTextField = "CompanyName", itemsCopy = "City=City", itemsNewView = "createForm1",
                itemsTargetController = "Orders", contextFields = "City=City", causesCalculate = false, roles = "Admin", writeRoles = "Users"
            });
            Assert.Equal(200, r.Item1);
            Assert.Equal("createForm1", (string)r.Item2["itemsNewView"]);
            // Each entry is "attribute=value" on the field, or "child/attribute=value" on its
            // child. The renamed ones show the mapping: defaultExpression is stored as default,
            // itemsView as dataView and itemsNewView as newDataView.
            var expected = new[] {
                "type=Decimal", "length=12", "isPrimaryKey=true", "isVirtual=true", "label=Amt", "showInSummary=true", "readOnly=true",
                "allowNulls=false", "dataFormatString=c", "htmlEncode=false", "allowSorting=false", "allowQBE=false", "onDemand=true",
                "onDemandStyle=Link", "onDemandHandler=H1", "sourceFields=A,B", "computed=true", "default=0", "contextFields=City=City",
                "roles=Admin", "writeRoles=Users",
                "c:dataView/controller=Orders", "c:dataView/view=grid1", "c:dataView/filterFields=CustomerID", "c:dataView/filterSource=X",
                "c:items/style=Lookup", "c:items/dataController=Customers", "c:items/dataView=grid1", "c:items/dataValueField=CustomerID",
                "c:items/dataTextField=CompanyName", "c:items/copy=City=City", "c:items/newDataView=createForm1", "c:items/targetController=Orders"
            };
            foreach (var e in expected)
            {
                // The first '=' splits name from value, so values may hold '='. For
                // "c:items/copy=City=City", eq is 12 and the last '/' before it is at 7. That
                // gives xpath "c:fields/c:field/c:items", attribute "copy" and value "City=City".
                // With no slash, slash is -1 and the attribute is read from index 0.
                var eq = e.IndexOf('=');
                var slash = e.LastIndexOf('/', eq);
                var xpath = "c:fields/c:field" + (slash < 0 ? "" : "/" + e.Substring(0, slash));
                Check("FxUpd", xpath, e.Substring(slash + 1, eq - slash - 1), e.Substring(eq + 1));
            }
            // formatOnClient=true and causesCalculate=false are the defaults: the attributes go
            Check("FxUpd", "c:fields/c:field", "formatOnClient", null);
            Check("FxUpd", "c:fields/c:field", "causesCalculate", null);
            foreach (var root in Both("FxUpd"))
                Assert.Equal("1+1", Node(root, "c:fields/c:field/c:formula").Value);
            // The field update is logged with the field as target. The 36 value elements match the
            // 36 properties sent, including the two that removed attributes.
            var t = Log(1)[0];
            Assert.Equal("Amount", (string)t.Element("target").Attribute("field"));
            Assert.Equal("grid1", Value(t, "DataViewId"));
            Assert.Equal("createForm1", Value(t, "ItemsNewDataView"));
            Assert.Equal(36, t.Elements("value").Count());
        }

        [Fact]
        public void RenameField()
        {
            // The command aliases its columns, grid1 sorts on Placed, and the second data field
            // uses Placed as its alias. A rename must reach all of these.
            Define("FxRen", "<commands><command id=\"command1\" type=\"Text\"><text><![CDATA[select \"T\".\"Placed\" \"Placed\", \"T\".\"Code\" \"Code\" from \"T\"]]></text></command></commands>" +
                "<fields><field name=\"Code\" type=\"String\"/><field name=\"Placed\" type=\"DateTime\" label=\"Placed\"/></fields>" +
                "<views><view id=\"grid1\" type=\"Grid\" commandId=\"command1\" sortExpression=\"Placed desc, Code\"><dataFields>" +
                "<dataField fieldName=\"Placed\"/><dataField fieldName=\"Code\" aliasFieldName=\"Placed\"/></dataFields></view></views>");
            // A referrer whose lookup names Placed as its text field.
            Define("FxRenRef", "<fields><field name=\"Ref\" type=\"String\"><items style=\"Lookup\" dataController=\"FxRen\" dataValueField=\"Code\" dataTextField=\"Placed\"/></field></fields>");
            // Raw JSON through Send, so the Location header can be read. It gives the renamed
            // field's URL, and the body selects the new name.
            var r = host.Send("POST", Api + "FxRen/fields/Placed/rename", "{\"parameters\": {\"newIdentifier\": \"OrderedOn\"}}");
            Assert.Equal(Api + "FxRen/fields/OrderedOn", r.Headers.Location.OriginalString);
            Assert.Equal("OrderedOn", (string)JObject.Parse(r.Content.ReadAsStringAsync().Result)["SelectIdentifiers"][0]);
            Check("FxRen", "c:fields/c:field[2]", "name", "OrderedOn");
            // The label "Placed" is replaced by the pretty form of the new name.
            Check("FxRen", "c:fields/c:field[2]", "label", "Ordered On");
            // Only the name inside the sort expression changes; "desc" and the other fields stay.
            Check("FxRen", "c:views/c:view", "sortExpression", "OrderedOn desc, Code");
            Check("FxRen", "c:views/c:view/c:dataFields/c:dataField[1]", "fieldName", "OrderedOn");
            Check("FxRen", "c:views/c:view/c:dataFields/c:dataField[2]", "aliasFieldName", "OrderedOn");
            Check("FxRenRef", "c:fields/c:field/c:items", "dataTextField", "OrderedOn");
            foreach (var root in Both("FxRen"))
                Assert.Contains("\"T\".\"Placed\" \"OrderedOn\",", Node(root, "c:commands/c:command/c:text").Value);
            // The rename adds two transactions: the Rename, then an entry carrying the new Label.
            var log = Log(2);
            Assert.Equal("Rename", (string)log[0].Attribute("kind"));
            Assert.Equal("Ordered On", Value(log[1], "Label"));
        }

        [Fact]
        public void CopyFieldsAndItemsBetweenControllers()
        {
            Define("FxCpA", "<fields><field name=\"Size\" type=\"String\" length=\"3\"><items style=\"DropDownList\"><item value=\"S\" text=\"Small\"/></items></field></fields>");
            Define("FxCpB", "<fields><field name=\"Size\" type=\"Int32\"/><field name=\"Kind\" type=\"String\"/></fields>");
            // Copying A's Size onto B's fields, where Size exists, appends Size1 as the third
            // field with A's length. A keeps its field, and the log names the source controller.
            var r = host.Json("POST", Api + "FxCpB/fields/copy", Data("FxCpA/fields/Size"));
            Assert.Equal("Size1", (string)r.Item2["SelectIdentifiers"][0]);
            Check("FxCpB", "c:fields/c:field[3]", "name", "Size1");
            Check("FxCpB", "c:fields/c:field[3]", "length", "3");
            Check("FxCpA", "c:fields/c:field", "name", "Size");
            var t = Log(1)[0];
            Assert.Equal("Copy", (string)t.Attribute("kind"));
            Assert.Equal("FxCpA", Value(t, "controller"));
            // an item dropped on a field: the field becomes a static lookup with a copy of it
            r = host.Json("POST", Api + "FxCpB/fields/Kind/copy", Data("FxCpA/fields/Size/field-items/0"));
            // The answer selects the copied item by its index, 0.
            Assert.Equal("0", (string)r.Item2["SelectIdentifiers"][0]);
            Check("FxCpB", "c:fields/c:field[2]/c:items", "style", "DropDownList");
            Check("FxCpB", "c:fields/c:field[2]/c:items/c:item", "text", "Small");
            Check("FxCpA", "c:fields/c:field/c:items/c:item", "value", "S");
            Assert.Equal("S", Value(Log(1)[0], "item"));
        }

        [Fact]
        public void MoveFieldsAndControllers()
        {
            Define("FxMv", "<fields><field name=\"A\" type=\"String\"/><field name=\"B\" type=\"String\"/></fields>");
            Define("FxMvSrc", "<fields><field name=\"Owner\" type=\"String\"><items style=\"Lookup\" dataController=\"FxMv\" dataView=\"list1\"/></field></fields>" +
                "<views><view id=\"grid1\" type=\"Grid\"/></views>");
            // B dropped on A goes before it
            Assert.Equal(200, host.Json("POST", Api + "FxMv/fields/A/move", Data("FxMv/fields/B")).Item1);
            Check("FxMv", "c:fields/c:field[1]", "name", "B");
            Check("FxMv", "c:fields/c:field[2]", "name", "A");
            // Reordering fields is logged as an Update, not a Move.
            Assert.Equal("Update", (string)Log(1)[0].Attribute("kind"));
            // a controller dropped on the fields becomes a DataView field filtered by its lookup to this controller
            var r = host.Json("POST", Api + "FxMv/fields/move", Data("FxMvSrc"));
            Assert.Equal("FxMvSrc", (string)r.Item2["SelectIdentifiers"][0]);
            Check("FxMv", "c:fields/c:field[3]", "type", "DataView");
            // The label is the pretty form of the source's name, "Fx Mv Src".
            Check("FxMv", "c:fields/c:field[3]", "label", "Fx Mv Src");
            // filterFields is the source's Owner field, whose lookup points at FxMv, and view is
            // that lookup's dataView.
            Check("FxMv", "c:fields/c:field[3]/c:dataView", "filterFields", "Owner");
            Check("FxMv", "c:fields/c:field[3]/c:dataView", "view", "list1");
            var t = Log(1)[0];
            Assert.Equal("Move", (string)t.Attribute("kind"));
            Assert.Equal("FxMvSrc", Value(t, "controller"));
        }

        [Fact]
        public void EachDropBeforeAFieldIsALogEntryOfItsOwn()
        {
            Define("FxMv2", "<fields><field name=\"A\" type=\"String\"/><field name=\"B\" type=\"String\"/><field name=\"T\" type=\"String\"/></fields>");
            // Two drops before T each get a transaction of their own, naming A and then B.
            host.Json("POST", Api + "FxMv2/fields/T/move", Data("FxMv2/fields/A"));
            host.Json("POST", Api + "FxMv2/fields/T/move", Data("FxMv2/fields/B"));
            Assert.Equal(new[] { "A", "B" }, Log(2).Select(t => Value(t, "field")));
        }

        [Fact]
        public void RemoveAndDeleteFieldWithItsReferences()
        {
            Define("FxRm", "<fields><field name=\"Code\" type=\"String\"/><field name=\"Placed\" type=\"DateTime\"/></fields>" +
                "<views><view id=\"grid1\" type=\"Grid\" sortExpression=\"Placed desc, Code\"><dataFields>" +
                "<dataField fieldName=\"Placed\"/><dataField fieldName=\"Code\" aliasFieldName=\"Placed\"/></dataFields></view></views>");
            Define("FxRmRef", "<fields><field name=\"Ref\" type=\"String\"><items style=\"Lookup\" dataController=\"FxRm\" dataValueField=\"Code\" dataTextField=\"Placed\"/></field></fields>");
            // Removing Placed answers RefreshParent with the referrer's Ref field, whose lookup
            // loses its text field.
            var r = host.Json("POST", Api + "FxRm/fields/remove", Data("FxRm/fields/Placed"));
            Assert.Contains(Api + "FxRmRef/fields/Ref", r.Item2["RefreshParent"].Select(u => (string)u));
            foreach (var root in Both("FxRm"))
            {
                // One field is left, and one data field: Placed's is gone, while Code's stays with
                // its alias cleared.
                Assert.Single(Node(root, "c:fields").Elements());
                Assert.Single(Node(root, "c:views/c:view/c:dataFields").Elements());
            }
            // "Placed desc, Code" loses its Placed part and becomes "Code".
            Check("FxRm", "c:views/c:view", "sortExpression", "Code");
            Check("FxRm", "c:views/c:view/c:dataFields/c:dataField", "aliasFieldName", null);
            Check("FxRmRef", "c:fields/c:field/c:items", "dataTextField", null);
            Check("FxRmRef", "c:fields/c:field/c:items", "dataValueField", "Code");
            Assert.Equal("Placed", (string)Log(1)[0].Element("target").Attribute("field"));
            // delete removes the field of its own URL
            var d = host.Send("DELETE", Api + "FxRm/fields/Code");
            Assert.Equal(Api + "FxRm/fields/Code", d.Headers.Location.OriginalString);
            foreach (var root in Both("FxRm"))
                Assert.Empty(Node(root, "c:fields").Elements());
            Assert.Equal(404, host.Json("DELETE", Api + "FxRm/fields/Nope").Item1);
        }

        [Fact]
        public void CreateFieldItem()
        {
            Define("FxNew", "<fields><field name=\"Status\" type=\"String\"/></fields>");
            // On a field without items, the first call answers RefreshSelf; once items exist, the
            // second answers RefreshChildren and selects index 1.
            var r = host.Json("POST", Api + "FxNew/fields/Status/createFieldItem");
            Assert.Equal(Api + "FxNew/fields/Status", (string)r.Item2["RefreshSelf"][0]);
            r = host.Json("POST", Api + "FxNew/fields/Status/createFieldItem");
            Assert.Equal(Api + "FxNew/fields/Status", (string)r.Item2["RefreshChildren"][0]);
            Assert.Equal("1", (string)r.Item2["SelectIdentifiers"][0]);
            // The new items become a DropDownList, and the second item gets value Item2 and text
            // "Item 2".
            Check("FxNew", "c:fields/c:field/c:items", "style", "DropDownList");
            Check("FxNew", "c:fields/c:field/c:items/c:item[2]", "value", "Item2");
            Check("FxNew", "c:fields/c:field/c:items/c:item[2]", "text", "Item 2");
            Assert.Equal("Item2", Value(Log(1)[0], "Value"));
        }

        /// <summary>
        /// A field with three items, S, M and L at indexes 0 to 2, defined afresh by each item
        /// test.
        /// </summary>
        const string Items = "<fields><field name=\"Size\" type=\"String\"><items style=\"DropDownList\">" +
            "<item value=\"S\" text=\"Small\"/><item value=\"M\" text=\"Medium\"/><item value=\"L\" text=\"Large\"/></items></field></fields>";

        [Fact]
        public void FieldItemsListAndItem()
        {
            Define("FxItems", Items);
            var list = host.Json("GET", Api + "FxItems/fields/Size/field-items");
            // Items are addressed by zero-based index, so index 3 is past the end and answers 404.
            Assert.Equal(3, (int)list.Item2["count"]);
            Assert.Equal(Api + "FxItems/fields/Size/field-items/2", (string)list.Item2["collection"][2]["_links"]["self"]["href"]);
            Assert.Equal("Medium", (string)host.Json("GET", Api + "FxItems/fields/Size/field-items/1").Item2["text"]);
            Assert.Equal(404, host.Json("GET", Api + "FxItems/fields/Size/field-items/3").Item1);
        }

        [Fact]
        public void UpdateFieldItem()
        {
            Define("FxItUpd", Items);
            // Item 1 is M.
            Assert.Equal(200, host.Json("PATCH", Api + "FxItUpd/fields/Size/field-items/1", new { value = "X", text = "Extra" }).Item1);
            Check("FxItUpd", "c:fields/c:field/c:items/c:item[2]", "value", "X");
            Check("FxItUpd", "c:fields/c:field/c:items/c:item[2]", "text", "Extra");
            var t = Log(1)[0];
            // The log target names the item by its value before the update, M.
            Assert.Equal("M", (string)t.Element("target").Attribute("item"));
            Assert.Equal("Extra", Value(t, "Text"));
        }

        [Fact]
        public void MoveFieldItem()
        {
            Define("FxItMv", Items);
            // Dropping item 2 (L) on item 0 puts L before S, giving "L S M".
            var r = host.Json("POST", Api + "FxItMv/fields/Size/field-items/0/move", Data("FxItMv/fields/Size/field-items/2"));
            Assert.Equal("0", (string)r.Item2["SelectLevelsByElementId"][0]);
            foreach (var root in Both("FxItMv"))
                Assert.Equal("L S M", string.Join(" ", Node(root, "c:fields/c:field/c:items").Elements().Select(e => (string)e.Attribute("value"))));
            Assert.Equal("L", Value(Log(1)[0], "item"));
        }

        [Fact]
        public void RemoveAndDeleteFieldItems()
        {
            Define("FxItRm", Items);
            // Removing item 1 (M) leaves S and L.
            Assert.Equal(200, host.Json("POST", Api + "FxItRm/fields/Size/field-items/remove", Data("FxItRm/fields/Size/field-items/1")).Item1);
            Assert.Equal("M", (string)Log(1)[0].Element("target").Attribute("item"));
            // Item 0 is now S, so the delete leaves only L.
            var d = host.Send("DELETE", Api + "FxItRm/fields/Size/field-items/0");
            Assert.Equal(Api + "FxItRm/fields/Size/field-items/0", d.Headers.Location.OriginalString);
            foreach (var root in Both("FxItRm"))
                Assert.Equal("L", string.Join(" ", Node(root, "c:fields/c:field/c:items").Elements().Select(e => (string)e.Attribute("value"))));
            Assert.Equal("S", (string)Log(1)[0].Element("target").Attribute("item"));
        }

        [Fact]
        public void InsertFieldItemChangesNothing()
        {
            Define("FxItIns", Items);
            var log = host.ReadProjectFile("Controllers.Log.xml");
            // A POST to field-items answers the unchanged count 3 and leaves the items and even
            // the log text untouched.
            var r = host.Json("POST", Api + "FxItIns/fields/Size/field-items", new { value = "XL", text = "Extra Large" });
            Assert.Equal(3, (int)r.Item2["count"]);
            foreach (var root in Both("FxItIns"))
                Assert.Equal(3, Node(root, "c:fields/c:field/c:items").Elements().Count());
            Assert.Equal(log, host.ReadProjectFile("Controllers.Log.xml"));
        }
    }
}

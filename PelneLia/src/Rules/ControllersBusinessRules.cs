/*
 * Manages a project's data controller XML files: listing them, and renaming, removing, updating,
 * inserting, copying and moving them. Each editing rule runs its logic twice, first through a
 * ControllerNavigator over the controller files and then through a CacheControllersNavigator over
 * the cached controller set, so both copies receive the same change. Rename and remove both rely
 * on ChangeControllerReferencesInController. It rewrites lookups, data views and action arguments
 * that point at a controller and, for navigators without logging, also edits other controllers,
 * HTML pages and XML pages. AllControllers builds one summary model per file, using cached regex
 * scans for the full list and a navigator for a single named controller. Results go back through
 * RESTfulResult with hints telling the client which nodes to refresh and select.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.XPath;
using System.Web.Security;
using System.Security.Cryptography;
using System.IO;
using System.Text.RegularExpressions;
using System.Data;
using PelneLia.Models;
using PelneLia.Data;
using PelneLia.Services;
using PelneLia.Services.Rest;
using System.Web;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace PelneLia.Rules {
    /// <summary>
    /// Each public method marked with a Rule attribute handles one operation on the controllers
    /// resource, and the protected and public helpers are called by those operations.
    /// </summary>
    public class ControllersBusinessRules : SharedBusinessRules {
        /// <summary>
        /// Reads the new name and refuses it before any change if the file it would produce lies
        /// outside the controllers folder. The controller is then renamed in its XML, the file is
        /// renamed on disk, the cached copy is renamed, and the resource identity is updated.
        /// </summary>
        [Rule("rename")]
        public void renameImplementation(ControllersModel instance) {
            string newIdentifier = ReadNewIdentifier();
            string controllersFolder = ProjectsBusinessRules.FindProject().GetControllersFolder();
            // A name such as "..\Other" resolves to a path above the controllers folder, so
            // IsInsideFolder returns false and the request ends with a 400 error.
            if (controllersFolder != null && !IsInsideFolder(controllersFolder, Path.Combine(controllersFolder, newIdentifier + ".xml"))) {
                RESTfulResource.ThrowError(400, "invalid_argument", "The controller name '{0}' is not valid.", newIdentifier);
                return;
            }
            // The old name is read from the resource's navigation identifier before anything
            // changes, because every later reference search matches on this value.
            string oldIdentifier = (string)Resource["Controllers"][0].Value;
            // The resource's own URL is placed in refreshParent so the client reloads the list
            // that holds the renamed node.
            HashSet<string> refreshParent = new HashSet<string> { Resource.SelfUrl };
            ControllerNavigator nav = new ControllerNavigator(".");
            // Inside Run, two transactions are assigned in turn: a controller-log rename and an
            // application-log RenameRefs. The Name and NewName values are added through
            // nav.Transaction after the second assignment.
            nav.Run(delegate() {
                nav.Transaction = new StudioTransaction() { Log = StudioLog.Controllers, Kind = LogTransactionKind.Rename, Controller = true, KindValue = newIdentifier };
                nav.Transaction = new StudioTransaction() { Log = StudioLog.Application, Kind = LogTransactionKind.RenameRefs, KindAttributeName = "type", KindAttributeValue = "controller" };
                nav.Transaction.Values.Add(new StudioLogValue { Name = "Name", Value = oldIdentifier });
                nav.Transaction.Values.Add(new StudioLogValue { Name = "NewName", Value = newIdentifier });
                this.ChangeControllerIdentifier(nav, oldIdentifier, newIdentifier);
            });
            // The target path is built from the directory of the navigator's current file, so the
            // renamed file stays in the same folder with the new name and an .xml extension.
            string newPath = Path.Combine(Path.GetDirectoryName(nav.FileName), newIdentifier + ".xml");
            // Paths that are equal when case is ignored mean only the letter case changes, for
            // example Orders.xml to orders.xml. In that case the content is read, the old file
            // deleted and the text written again under the new name instead of calling Move.
            if (newPath.Equals(nav.FileName, StringComparison.InvariantCultureIgnoreCase)) {
                string xml = File.ReadAllText(nav.FileName);
                File.Delete(nav.FileName);
                File.WriteAllText(newPath, xml, Encoding.UTF8);
            }
            else {
                // File.Move throws when the destination already exists, so any file already
                // holding the new name is deleted first and then replaced.
                if (File.Exists(newPath)) {
                    File.Delete(newPath);
                }
                File.Move(nav.FileName, newPath);
            }
            // The cached controller set is opened separately and gets the same name and reference
            // changes, so it matches the renamed file.
            CacheControllersNavigator cacheNav = new CacheControllersNavigator(".");
            cacheNav.Run(delegate() {
                this.ChangeControllerIdentifier(cacheNav, oldIdentifier, newIdentifier);
            });
            // The client is told to refresh the current and parent nodes and to select the node
            // under its new name.
            this.RenameResource(newIdentifier);
            this.RESTfulResult = new { refresh = true, refreshParent = refreshParent, select = new string[] { newIdentifier } };
        }

        /// <summary>
        /// Sets the name attribute. The label follows only when it equals the old name, so renaming
        /// Orders to Sales changes a label of "Orders" but keeps a label of "Customer Orders". With
        /// a null or empty new name, only the references are processed.
        /// </summary>
        public void ChangeControllerIdentifier(DataNavigator nav, string oldIdentifier, string newIdentifier) {
            if (!string.IsNullOrEmpty(newIdentifier)) {
                nav.SetAttribute("name", newIdentifier);
                if (nav.GetAttribute("label") == oldIdentifier) {
                    nav.SetAttribute("label", newIdentifier);
                }
            }
            this.ChangeControllerReferences(nav, oldIdentifier, newIdentifier);
        }

        /// <summary>
        /// Always passes true, so callers get the project-wide pass over other controllers and
        /// pages whenever the navigator allows it.
        /// </summary>
        public void ChangeControllerReferences(DataNavigator nav, string oldIdentifier, string newIdentifier) {
            this.ChangeControllerReferencesInController(nav, oldIdentifier, newIdentifier, replaceInXmlInstance: true);
        }

        /// <summary>
        /// Runs four selections on the given navigator: lookup items, target items, data views, and
        /// action confirmation or commandArgument attributes. It records the controller owning each
        /// changed node, and then, when allowed, repeats the work across the rest of the project.
        /// </summary>
        public void ChangeControllerReferencesInController(DataNavigator nav, string oldIdentifier, string newIdentifier, bool replaceInXmlInstance) {
            // A HashSet ensures each touched controller is opened and persisted only once in the
            // loop below, even when it holds several references.
            var updatedControllers = new HashSet<string>();
            // A null or empty new name means the referenced controller is being removed. The
            // dataController attribute is cleared along with the style, value, text, newDataView
            // and copy settings that go with the lookup.
            nav.Select("//c:field/c:items[@dataController='{0}']", oldIdentifier);
            while (nav.MoveNext()) {
                updatedControllers.Add(nav.ToControllerName());
                nav.SetAttribute("dataController", newIdentifier);
                if (string.IsNullOrEmpty(newIdentifier)) {
                    nav.SetAttribute("style", null);
                    nav.SetAttribute("dataValueField", null);
                    nav.SetAttribute("dataTextField", null);
                    nav.SetAttribute("newDataView", null);
                    nav.SetAttribute("copy", null);
                }
            }
            // Each selection is closed with EndSelect before the next Select is started on the
            // same navigator.
            nav.EndSelect();
            // Items that name the controller as targetController are only renamed; no other
            // attribute is touched here.
            nav.Select("//c:field/c:items[@targetController='{0}']", oldIdentifier);
            while (nav.MoveNext()) {
                updatedControllers.Add(nav.ToControllerName());
                nav.SetAttribute("targetController", newIdentifier);
            }
            nav.EndSelect();
            nav.Select("//c:dataView[@controller='{0}']", oldIdentifier);
            while (nav.MoveNext()) {
                updatedControllers.Add(nav.ToControllerName());
                nav.SetAttribute("controller", newIdentifier);
            }
            nav.EndSelect();
            // The old name is escaped so characters such as dots match literally. Spacing around
            // the equals sign is allowed, and every match is written back in the compact form. For
            // example, "_controller = Orders&_view=grid" becomes "_controller=Sales&_view=grid".
            Regex controllerRegex = new Regex(String.Format("_controller\\s*=\\s*({0})", Regex.Escape(oldIdentifier)));
            string controllerAttribute = String.Format("_controller={0}", newIdentifier);
            // The union selects both attribute kinds in one pass. A value is written back, and its
            // controller recorded, only when the replacement actually changed the text.
            nav.Select("//c:action/@confirmation | //c:action/@commandArgument");
            while (nav.MoveNext()) {
                string value = nav.GetValue();
                string newValue = controllerRegex.Replace(value, controllerAttribute);
                if (value != newValue) {
                    updatedControllers.Add(nav.ToControllerName());
                    nav.SetValue(newValue);
                }
            }
            nav.EndSelect();
            // The project-wide pass runs only when the caller asks for it and the navigator does
            // not support logging.
            if (replaceInXmlInstance && !nav.SupportsLogging) {
                foreach (string controllerName in updatedControllers) {
                    // Each touched controller is opened by name. Results that are not
                    // ControllerNavigator instances are skipped, and each opened controller is
                    // persisted on its own after its references are rewritten.
                    ControllerNavigator cnav = DataNavigator.Create(controllerName, ".") as ControllerNavigator;
                    if (cnav != null) {
                        // pass false as replaceInXmlInstance because we are already processing all controllers explicitly
                        this.ChangeControllerReferencesInController(cnav, oldIdentifier, newIdentifier, replaceInXmlInstance: false);
                        cnav.Persist();
                    }
                }
                // update attribute references in HTML pages
                ProjectsModel project = ProjectsBusinessRules.FindProject();
                // Each page's HTML is rebuilt by copying the text between matched div tags
                // unchanged and appending a rewritten copy of each matched tag.
                foreach (string pagePath in project.EnumeratePageFileNames()) {
                    string html = File.ReadAllText(pagePath);
                    StringBuilder updatedHtml = new StringBuilder();
                    // lastPosition marks the end of the previous match. It stays 0 when no div
                    // matched, so pages without a reference are not rewritten.
                    int lastPosition = 0;
                    // The lazy quantifiers keep each match to the shortest span from a div tag
                    // opening to the first tag end after the data-controller attribute.
                    for (Match divMatch = Regex.Match(html, "\\<div.+?data\\-controller\\s*=\\s*\"" + oldIdentifier + "\".+?/?>"); divMatch.Success; divMatch = divMatch.NextMatch()) {
                        updatedHtml.Append(html.Substring(lastPosition, divMatch.Index - lastPosition));
                        // The attribute and its leading whitespace are removed for a deletion.
                        // With a new name, the attribute is replaced by '
                        // data-controller="Sales"', keeping a single space before it.
                        string controllerReference = Regex.Replace(divMatch.Value, "\\s+data\\-controller\\s*=\\s*\"" + oldIdentifier + "\"", String.Empty);
                        if (!String.IsNullOrEmpty(newIdentifier)) {
                            controllerReference = Regex.Replace(divMatch.Value, "\\s+data\\-controller\\s*=\\s*\"" + oldIdentifier + "\"", String.IsNullOrEmpty(newIdentifier) ? String.Empty : " data-controller=\"" + newIdentifier + "\"");
                        }
                        updatedHtml.Append(controllerReference);
                        lastPosition = divMatch.Index + divMatch.Length;
                    }
                    // The unmatched tail after the last match is appended, and the file is written
                    // only if the resulting text differs from the original.
                    if (lastPosition > 0) {
                        updatedHtml.Append(html.Substring(lastPosition));
                        string newHtml = updatedHtml.ToString();
                        if (html != newHtml) {
                            File.WriteAllText(pagePath, newHtml, Encoding.UTF8);
                        }
                    }
                }
                // update dataView elements in the XML pages
                List<XPathNavigator> deletedViews = new List<XPathNavigator>();
                PageNavigator pnav = new PageNavigator(".");
                pnav.Select("//a:dataView[@controller='{0}']", oldIdentifier);
                while (pnav.MoveNext()) {
                    // A null or empty new name deletes each page dataView that uses the
                    // controller, while a real new name only retargets its controller attribute.
                    if (String.IsNullOrEmpty(newIdentifier)) {
                        deletedViews.Add(pnav.Iterator.Current.Clone());
                    } else {
                        pnav.SetAttribute("controller", newIdentifier);
                    }
                }
                pnav.EndSelect();

                // Changed is set for each deleted node so that Persist writes the page file even
                // when no attribute was set through the navigator.
                foreach (XPathNavigator node in deletedViews) {
                    node.DeleteSelf();
                    pnav.Changed = true;
                }
                pnav.Persist();
            }
        }

        /// <summary>
        /// Reads the JSON array of selected nodes and applies RemoveController to the controller
        /// files and then to the cache. Both passes share one refreshParent set.
        /// </summary>
        [Rule("remove")]
        public void removeImplementation(ControllersModel instance) {
            JArray data = this.ReadGenericDataParameter();
            var refreshParent = new HashSet<string>();
            ControllerNavigator nav = new ControllerNavigator(".");
            nav.Run(delegate() {
                this.RemoveController(nav, data, refreshParent);
            });
            CacheControllersNavigator cacheNav = new CacheControllersNavigator(".");
            cacheNav.Run(delegate() {
                this.RemoveController(cacheNav, data, refreshParent);
            });
            this.RESTfulResult = new { refresh = true, refreshParent = refreshParent };
        }

        /// <summary>
        /// Extracts the controller name from each node's self link and removes that controller. On
        /// a logging navigator the file is moved aside and the deletion is logged. Otherwise its
        /// references are cleared and its dataController element is deleted.
        /// </summary>
        protected void RemoveController(DataNavigator nav, JArray data, HashSet<string> refreshParent) {
            List<string> deletedControllers = new List<string>();
            foreach (JToken node in data) {
                string nodeId = Convert.ToString(node.SelectToken("_links.self.href"));
                // The name is the text after "/controllers/" up to the end of the link, so
                // ".../controllers/Orders" yields "Orders". Links without that segment are
                // ignored.
                Match controllerMatch = Regex.Match(nodeId, "/controllers/(?'Controller'.+?)$");
                if (controllerMatch.Success) {
                    string controllerName = controllerMatch.Groups["Controller"].Value;
                    // A controller named MyProfile is never removed by this method; its node is
                    // skipped before any refresh entry or change is made.
                    if (controllerName == "MyProfile") { continue; }
                    refreshParent.Add(nodeId);
                    // Removing the controller that the current request addresses marks the
                    // resource as moved.
                    if (nodeId == Resource.SelfUrl) {
                        Resource.WasMoved = true;
                    }
                    if (nav.SupportsLogging) {
                        string controllersFolder = Path.GetDirectoryName(nav.FileName);
                        string controllerPath = Path.Combine(controllersFolder, controllerName + ".xml");
                        // A name that would resolve outside the controllers folder is skipped
                        // silently rather than raising an error.
                        if (!IsInsideFolder(controllersFolder, controllerPath)) {
                            continue;
                        }
                        // Orders.xml is moved to Orders.xml.deleted. An older .deleted file with
                        // that name is deleted first, because Move cannot overwrite it.
                        string deletedFile = controllerPath + ".deleted";
                        if (File.Exists(deletedFile)) {
                            File.Delete(deletedFile);
                        }
                        if (File.Exists(controllerPath)) {
                            File.Move(controllerPath, deletedFile);
                            nav.Changed = true;
                        }
                        // Two transactions are assigned in turn: the controller deletion, with the
                        // controller name as its target, and an application-log DeleteRefs entry
                        // carrying the name.
                        nav.Transaction = new StudioTransaction() { Controller = true, Kind = LogTransactionKind.Delete };
                        nav.Transaction.Target["controller"] = controllerName;
                        nav.Transaction = new StudioTransaction() { Log = StudioLog.Application, Kind = LogTransactionKind.DeleteRefs, KindAttributeName = "type", KindAttributeValue = "controller" };
                        nav.Transaction.Values.Add(new StudioLogValue { Name = "Name", Value = controllerName });
                    }
                    else {
                        deletedControllers.Add(controllerName);
                        // Passing null as the new name clears lookups, data views, action
                        // arguments and page references that pointed at this controller.
                        this.ChangeControllerReferences(nav, controllerName, null);
                    }
                }
            }
            // The navigator is positioned at the root so that each named dataController element
            // can be found with a document-wide selection. Each match is deleted, and each
            // selection is closed with EndSelect before the outer root selection is closed.
            nav.SelectAndMoveNext("/");
            foreach (string controllerName in deletedControllers) {
                if (nav.SelectAndMoveNext("//c:dataController[@name='{0}']", controllerName)) { nav.Delete(); }
                nav.EndSelect();
            }
            nav.EndSelect();
        }

        /// <summary>
        /// Default handling is prevented, and only modified properties are written. The file
        /// navigator carries an Update transaction, while the cache navigator is created without
        /// one.
        /// </summary>
        [Rule("Update")]
        public void UpdateImplementation(ControllersModel controller) {
            this.PreventDefault();
            ControllerNavigator nav = new ControllerNavigator(".") { Transaction = new StudioTransaction() { Log = StudioLog.Controllers, Kind = LogTransactionKind.Update, Controller = true } };
            nav.Run(delegate() {
                this.PersistModifiedProperties(nav, controller);
            });
            CacheControllersNavigator cacheNav = new CacheControllersNavigator(".");
            cacheNav.Run(delegate() {
                this.PersistModifiedProperties(cacheNav, controller);
            });
        }

        /// <summary>
        /// Writes only the fields flagged Modified on the posted model, so unchanged attributes in
        /// the XML are left as they are. The trailing string argument passes the property name
        /// along with each value.
        /// </summary>
        protected void PersistModifiedProperties(DataNavigator nav, ControllersModel controller) {
            if (controller[ControllersDataField.ConflictDetection].Modified) {
                nav.SetAttribute("conflictDetection", controller.ConflictDetection, "ConflictDetection");
            }
            if (controller[ControllersDataField.ConnectionStringName].Modified) {
                nav.SetAttribute("connectionStringName", controller.ConnectionStringName, "ConnectionStringName");
            }
            if (controller[ControllersDataField.BlobAdapterConfig].Modified) {
                // EnsureElement is called before SetElement so the child element exists before its
                // content is set.
                nav.EnsureElement("blobAdapterConfig");
                nav.SetElement("blobAdapterConfig", controller.BlobAdapterConfig, "BlobAdapterConfig");
            }
            // A simple identifier such as "OrderHandler" is stored as "<project
            // namespace>.Rules.OrderHandler". A non-empty value that fails the pattern, for
            // example one containing a dot, changes nothing. An empty value removes the attribute.
            if (controller[ControllersDataField.Handler].Modified) {
                if (!String.IsNullOrEmpty(controller.Handler)) {
                    // if the handler name is valid, set it with full class name
                    if (Regex.IsMatch(controller.Handler, "^[A-Z][A-Za-z0-9_]*$", RegexOptions.IgnoreCase)) {
                        ProjectsModel project = ProjectsBusinessRules.FindProject();
                        string handlerFullName = String.Format("{0}.Rules.{1}", project.Namespace, controller.Handler);
                        nav.SetAttribute("handler", handlerFullName);
                        // The transaction is null on the cache navigator, so handler values are
                        // logged only on the controller-file pass.
                        if (nav.Transaction != null) {
                            nav.Transaction.Values.Add(new StudioLogValue { Name = "Handler", Value = controller.Handler });
                        }
                    }
                }
                else {
                    nav.SetAttribute("handler", null, "Handler");
                    if (nav.Transaction != null) {
                        nav.Transaction.Values.Add(new StudioLogValue { Name = "Handler", Value = null });
                    }
                }
            }
            // A false value is stored as null so the attribute is removed. A true value is
            // written, and a null value stays null.
            if (controller[ControllersDataField.GenerateDataAccessObjects].Modified) {
                if (controller.GenerateDataAccessObjects == false) {
                    // false is the default value, so it is deleted from the controller xml
                    controller.GenerateDataAccessObjects = null;
                }
                nav.SetAttribute("generateDataAccessObjects", controller.GenerateDataAccessObjects, "GenerateDataAccessObjects");
            }
            if (controller[ControllersDataField.StatusBar].Modified) {
                nav.EnsureElement("statusBar");
                // The extra flag is true only when the status bar text is non-empty.
                nav.SetElement("statusBar", controller.StatusBar, !String.IsNullOrEmpty(controller.StatusBar), "StatusBar");
            }
        }

        /// <summary>
        /// The result set is the same list that AllControllers returns, which contains a single
        /// controller when the resource names one.
        /// </summary>
        [Rule("GetData")]
        public void GetDataImplementation(ControllersModel instance) {
            this.ResultSetArray = AllControllers();
        }
        
        /// <summary>
        /// Returns an empty list when no project is found. When the resource names a controller,
        /// the file mask narrows to one file, for example "Orders.xml", and the detailed navigator
        /// branch fills extra properties. Otherwise every *.xml file is summarised by regex
        /// scanning with caching.
        /// </summary>
        public static List<ControllersModel> AllControllers() {
            List<ControllersModel> controllers = new List<ControllersModel>();
            ProjectsModel project = ProjectsBusinessRules.FindProject();
            if (project == null) { return controllers; }
            List<AccessControlRuleModel> rules = AccessControlRuleBusinessRules.AllRules();
            string fileMask = "*.xml";
            FieldValue[] controllerIdentifier = RESTfulResource.Current.LookupNavigationIdentifier("Controllers");
            if (controllerIdentifier != null) {
                fileMask = controllerIdentifier[0].Value + ".xml";
            }
            foreach (string path in project.EnumerateControllerFileNames(fileMask)) {
                // Any exception while reading or parsing a file is swallowed, so a broken
                // controller drops out of the list instead of failing the whole request.
                try
                {
                    List<string> applicableRules = new List<string>();
                    if (controllerIdentifier == null)
                    {
                        // Use optimized version when importing entire controllers collection
                        string cacheKey = "controller-summary:" + path;
                        ControllersModel cm = (ControllersModel)HttpContext.Current.Cache[cacheKey];
                        if (cm == null)
                        {
                            string xml = File.ReadAllText(path);
                            // The name is taken from the attributes of the first dataController
                            // tag. A file with no such tag or no name attribute produces no entry
                            // and is not cached.
                            string header = Regex.Match(xml, "<dataController\\s*(.+?)>").Groups[1].Value;
                            if (!String.IsNullOrEmpty(header))
                            {
                                string name = Regex.Match(header, "\\bname\\s*=\\s*\"(.+?)\"").Groups[1].Value;
                                if (!String.IsNullOrEmpty(name))
                                {
                                    bool hasCommands = false;
                                    string type = "Code";
                                    // Only the first command block is checked. Type becomes SQL
                                    // when that block contains " <text", which requires a space
                                    // before the tag.
                                    Match commands = Regex.Match(xml, "<command\\b(.+?)>([\\s\\S]+?)</command>");
                                    if (commands.Success)
                                    {
                                        if (Regex.IsMatch(commands.Groups[2].Value, " <text.*?>"))
                                        {
                                            type = "SQL";
                                        }
                                        hasCommands = true;
                                    }
                                    bool hasRules = false;
                                    // Each of the following flags checks only the first matching
                                    // container block for a child tag preceded by a space. For
                                    // example, hasRules needs " <rule" inside the first
                                    // businessRules element.
                                    Match businessRules = Regex.Match(xml, "<businessRules.*?>([\\s\\S]+?)</businessRules>");
                                    if (businessRules.Success)
                                    {
                                        if (Regex.IsMatch(businessRules.Groups[1].Value, " <rule\\b.*?>"))
                                        {
                                            hasRules = true;
                                        }
                                    }
                                    bool hasFields = false;
                                    Match fields = Regex.Match(xml, "<fields.*?>([\\s\\S]+?)</fields>");
                                    if (fields.Success)
                                    {
                                        if (Regex.IsMatch(fields.Groups[1].Value, " <field\\b.*?>"))
                                        {
                                            hasFields = true;
                                        }
                                    }
                                    bool hasActions = false;
                                    Match actions = Regex.Match(xml, "<actionGroup.*?>([\\s\\S]+?)</actionGroup>");
                                    if (actions.Success)
                                    {
                                        if (Regex.IsMatch(actions.Groups[1].Value, " <action\\b.*?>"))
                                        {
                                            hasActions = true;
                                        }
                                    }
                                    bool hasViews = false;
                                    Match views = Regex.Match(xml, "<views.*?>([\\s\\S]+?)</views>");
                                    if (views.Success)
                                    {
                                        if (Regex.IsMatch(views.Groups[1].Value, " <view\\b.*?>"))
                                        {
                                            hasViews = true;
                                        }
                                    }
                                    cm = new ControllersModel
                                    {
                                        Name = name,
                                        Type = type,
                                        HasCommands = hasCommands,
                                        HasRules = hasRules,
                                        HasFields = hasFields,
                                        HasActions = hasActions,
                                        HasViews = hasViews
                                    };
                                    // A rule counts only when it applies to this controller name
                                    // and a field tag whose name attribute equals the rule's
                                    // trigger field appears in the raw XML.
                                    foreach (AccessControlRuleModel rule in rules)
                                    {
                                        if (rule.AppliesToController(cm.Name))
                                        {
                                            Match field = Regex.Match(xml, "<field\\s+?name=\"" + rule.TriggerField + "\"");
                                            if (field.Success)
                                            {
                                                applicableRules.Add(rule.TriggerField);
                                            }
                                        }
                                    }
                                    if (applicableRules.Count > 0)
                                    {
                                        // Trigger fields are joined into one string such as
                                        // "OwnerId, RegionId", and the property stays unset when
                                        // no rule applies.
                                        cm.AccessControlRules = String.Join(", ", applicableRules);
                                    }
                                    // Entries have no absolute or sliding expiration, so they stay
                                    // cached until evicted by a dependency change or by the cache
                                    // itself.
                                    HttpContext.Current.Cache.Add(cacheKey, cm, new System.Web.Caching.CacheDependency(new[] { path, new Uri(Path.Combine(project.GetAppFolder(), "touch-settings.json")).LocalPath }), System.Web.Caching.Cache.NoAbsoluteExpiration, System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
                                }
                            }
                        }
                        if (cm != null)
                        {
                            controllers.Add(cm);
                        }
                    }
                    else
                    {
                        // Slow generic version when viewing a specific controller
                        ControllerNavigator nav = new ControllerNavigator(".", new FieldValue("Controller", Path.GetFileNameWithoutExtension(path)));
                        if (nav.MoveNext())
                        {
                            string type = "Code";
                            bool hasCommands = false;
                            // Unlike the summary branch, every command is checked, and one with
                            // non-empty text is enough to set the type to SQL.
                            nav.Select("c:commands/c:command");
                            while (nav.MoveNext())
                            {
                                hasCommands = true;
                                if (!String.IsNullOrEmpty(nav.GetElement("c:text")))
                                {
                                    type = "SQL";
                                }
                            }
                            nav.EndSelect();
                            nav.Select("c:businessRules/c:rule");
                            bool hasRules = nav.MoveNext();
                            nav.EndSelect();
                            nav.Select("c:fields/c:field");
                            bool hasFields = nav.MoveNext();
                            nav.EndSelect();
                            nav.Select("c:views/c:view");
                            bool hasViews = nav.MoveNext();
                            nav.EndSelect();
                            // Here hasActions means that at least one actionGroup exists, even if
                            // it contains no action elements.
                            nav.Select("c:actions/c:actionGroup");
                            bool hasActions = nav.MoveNext();
                            nav.EndSelect();
                            ControllersModel controller = new ControllersModel
                            {
                                Name = nav.GetAttribute("name"),
                                Type = type,
                                HasCommands = hasCommands,
                                HasRules = hasRules,
                                HasFields = hasFields,
                                HasActions = hasActions,
                                HasViews = hasViews
                            };
                            // This test is always true, because this branch runs only when the
                            // resource names a controller.
                            if (controllerIdentifier != null)
                            {
                                controller.Label = nav.GetAttribute("label");
                                controller.ConflictDetection = nav.GetAttribute("conflictDetection");
                                controller.ActionHandlerType = nav.GetAttribute("actionHandlerType");
                                controller.ConnectionStringName = nav.GetAttribute("connectionStringName");
                                controller.DataFilterType = nav.GetAttribute("dataFilterType");
                                // Only the exact string "true" gives true; a missing attribute or
                                // any other text gives false.
                                controller.GenerateDataAccessObjects = nav.GetAttribute("generateDataAccessObjects") == "true";
                                controller.Handler = nav.GetAttribute("handler");
                                if (!String.IsNullOrEmpty(controller.Handler))
                                {
                                    // The stored full class name is reduced to its last segment,
                                    // matching what PersistModifiedProperties expands. For
                                    // example, "App.Rules.OrderHandler" becomes "OrderHandler".
                                    string[] parts = controller.Handler.Split('.');
                                    controller.Handler = parts[parts.Length - 1];
                                }
                                controller.NativeSchema = nav.GetAttribute("nativeSchema");
                                controller.NativeTableName = nav.GetAttribute("nativeTableName");
                                controller.Plugin = nav.GetAttribute("plugin");
                                controller.Text = nav.GetAttribute("text");
                                controller.BlobAdapterConfig = nav.GetElement("c:blobAdapterConfig");
                                controller.StatusBar = nav.GetElement("c:statusBar");
                            }
                            // HasModel is true when a sibling file such as Orders.model.xml
                            // exists, and it is only filled in by this detailed branch.
                            string modelPath = Regex.Replace(nav.FileName, "\\.xml$", ".model.xml");
                            controller.HasModel = File.Exists(modelPath);
                            foreach (AccessControlRuleModel rule in rules)
                            {
                                if (rule.AppliesToController(controller.Name))
                                {
                                    if (nav.SelectAndMoveNext("//c:field[@name='{0}']", rule.TriggerField))
                                    {
                                        applicableRules.Add(rule.TriggerField);
                                    }
                                    nav.EndSelect();
                                }
                            }
                            if (applicableRules.Count > 0)
                            {
                                controller.AccessControlRules = String.Join(", ", applicableRules);
                            }
                            controllers.Add(controller);
                        }
                    }
                }
                catch (Exception)
                {
                    // skipping downed controllers
                }
            }
            // A named controller that produced no entry, whether missing or failing to parse, ends
            // the request with a 404 error.
            if (controllers.Count == 0 && controllerIdentifier != null)
            {
                RESTfulResource.ThrowError(404, "invalid_path", "The '{0}' controller does not exist in the project.", controllerIdentifier[0].Value);
            }
            return controllers;
        }

        /// <summary>
        /// A copy uses the same drop handling as a move, but with move set to false.
        /// </summary>
        [Rule("copy")]
        public void copyImplementation(ControllersModel target) {
            this.DropNodes(target, move: false);
        }

        /// <summary>
        /// Creates a new controller file with a name that is unique across existing controllers,
        /// ignoring case, logs the insert, and appends the same XML to the cache.
        /// </summary>
        [Rule("Insert")]
        public void InsertImplementation(ControllersModel controller) {
            this.PreventDefault();
            List<ControllersModel> controllers = ControllersBusinessRules.AllControllers();
            string newName = controller.Name;
            // An empty name falls back to "Controller", which becomes "Controller1" if that name
            // is taken.
            if (String.IsNullOrEmpty(newName)) {
                newName = "Controller";
            }
            string baseName = newName;
            int suffix = 1;
            // A trailing number is split off and used as the starting counter. For example,
            // "Data12" gives a base of "Data" and a counter of 12. A name without trailing digits
            // keeps the whole name as its base and starts at 1.
            Match baseNameMatch = Regex.Match(baseName, "^(?<BaseName>.+?)(?<Suffix>\\d+)$");
            if (baseNameMatch.Success) {
                baseName = baseNameMatch.Groups["BaseName"].Value;
                suffix = Convert.ToInt32(baseNameMatch.Groups["Suffix"].Value);
            }
            ControllersModel item;
            // If "Orders" exists, the loop tries "Orders1", then "Orders2", and so on. If
            // "Orders3" exists, "Orders3" is tried once more before "Orders4".
            while ((item = controllers.Find(c => c.Name.Equals(newName, StringComparison.OrdinalIgnoreCase))) != null) {
                newName = baseName + suffix++;
            }
            controller.Name = newName;
            // The new file holds only an empty dataController root element carrying the chosen
            // name.
            string xml = String.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<dataController name=\"{0}\" xmlns=\"urn:schemas-velsalia-com:data-aquarium\" />", newName);
            ProjectsModel proj = ProjectsBusinessRules.FindProject();
            string controllersFolder = Path.Combine(proj.GetAppFolder(), "controllers");
            string controllerFile = Path.Combine(controllersFolder, newName + ".xml");
            // The path check runs before anything is written, so a name that escapes the folder
            // creates no file.
            if (!IsInsideFolder(controllersFolder, controllerFile)) {
                RESTfulResource.ThrowError(400, "invalid_argument", "The controller name '{0}' is not valid.", newName);
                return;
            }
            File.WriteAllText(controllerFile, xml, Encoding.UTF8);
            // The insert transaction is recorded, and Changed is set so the navigator treats the
            // new file as modified even though nothing was edited.
            ControllerNavigator nav = new ControllerNavigator(false, ".", new FieldValue("Controller", newName));
            nav.Run(delegate() {
                nav.Transaction = new StudioTransaction() { Log = StudioLog.Controllers, Kind = LogTransactionKind.Insert, KindAttributeName = "type", KindAttributeValue = "controller" };
                nav.Transaction.Values.Add(new StudioLogValue { Name = "Name", Value = newName });
                nav.Changed = true;
            });
            // The cache navigator is addressed with the "__new" identifier, and the same XML
            // written to disk is appended to the cache.
            CacheControllersNavigator cacheNav = new CacheControllersNavigator(".", new FieldValue("Controller", "__new"));
            cacheNav.Run(delegate() {
                cacheNav.Append(xml);
            });
        }

        /// <summary>
        /// Both paths are made absolute, and the folder always ends with exactly one separator, so
        /// "C:\app\controllers2\X.xml" is not treated as inside "C:\app\controllers". The
        /// comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path) {
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Default handling is prevented, the addressed controller itself becomes the node list,
        /// and the removal runs as in remove.
        /// </summary>
        [Rule("Delete")]
        public void DeleteImplementation(ControllersModel instance) {
            this.PreventDefault();
            this.UseSelfAsGenericDataParameter();
            this.removeImplementation(instance);
        }

        /// <summary>
        /// Moving uses the same drop handling as copying, with move set to true.
        /// </summary>
        [Rule("move")]
        public void moveImplementation(ControllersModel target) {
            this.DropNodes(target, move: true);
        }

        /// <summary>
        /// Reads the dropped nodes and the target controller identifier, then runs the
        /// per-navigator overload on the controller files and on the cache. The client is told
        /// which nodes to refresh and select from sets shared by both passes.
        /// </summary>
        public void DropNodes(ControllersModel target, bool move) {
            JArray data = this.ReadGenericDataParameter();
            FieldValue[] controllerIdentifier = this.Resource["Controllers"];
            HashSet<string> refreshChildren = new HashSet<string>();
            HashSet<string> refreshParent = new HashSet<string>();
            HashSet<string> selectIdentifiers = new HashSet<string>();
            // RequiredNodes is set to "fields" on both navigators before Run.
            ControllerNavigator nav = new ControllerNavigator(".") { RequiredNodes = "fields" };
            nav.Run(delegate() {
                this.DropNodes(nav, move, controllerIdentifier, data, selectIdentifiers, refreshParent, refreshChildren);
            });
            CacheControllersNavigator cacheNav = new CacheControllersNavigator(".") { RequiredNodes = "fields" };
            cacheNav.Run(delegate() {
                this.DropNodes(cacheNav, move, controllerIdentifier, data, selectIdentifiers, refreshParent, refreshChildren);
            });
            this.RESTfulResult = new { refresh = true, refreshChildren = refreshChildren, refreshParent = refreshParent, select = selectIdentifiers };
        }

        /// <summary>
        /// For each dropped node, the self link is read and matched against a field address such as
        /// "/controllers/Orders/fields/OrderID", which captures Orders as Controller and OrderID as
        /// FieldName.
        /// </summary>
        public void DropNodes(ControllerNavigator nav, bool move, FieldValue[] controllerIdentifier, JArray data, HashSet<string> selectIdentifiers, HashSet<string> refreshParent, HashSet<string> refreshChildren) {
            foreach (JToken node in data) {
                string nodeId = Convert.ToString(node.SelectToken("_links.self.href"));
                Match mFields = Regex.Match(nodeId, "/controllers/(?'Controller'.+?)/fields/(?'FieldName'.+?)$");
            }
        }
    }
}

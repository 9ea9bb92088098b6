/*
 * Holds studio business rules. One rule reads the server version. The others edit the c:actions,
 * c:actionGroup and c:action elements of controller XML. Each changing rule runs one helper twice:
 * first through a ControllerNavigator, then through a CacheControllersNavigator over the same
 * path. Both runs share the same HashSets, so the URLs and identifiers they collect are merged
 * without duplicates. The rule then returns them in RESTfulResult as refreshParent,
 * refreshChildren and selectIdentifier. In the helpers, each Select or SelectAndMoveNext is
 * followed by EndSelect before the navigator is used at its earlier position again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

using YamlDotNet.RepresentationModel;

using PelneLia.Data;
using PelneLia.Models;
using PelneLia.Handlers;
using PelneLia.Services.Rest;
using PelneLia.Services;

namespace PelneLia.Rules {
    public class StudioBusinessRules : SharedBusinessRules {
        [Rule("getData")]
        public void getDataImplementation(StudioModel studio) {
            // If the setting is absent, SelectToken yields null and Convert.ToString turns it into
            // an empty string.
            studio.Version = Convert.ToString(ApplicationServicesBase.Current.DefaultSettings.SelectToken("server.version"));
        }
    }
    public class ActionGroupsBusinessRules : SharedBusinessRules {

        #region remove

        [Rule("remove")]
        public void removeImplementation(ActionGroupsModel instance) {
            // The data parameter is a JArray; each item carries the resource it refers to at
            // _links.self.href.
            var data = ReadGenericDataParameter();
            // Only the first identifier value is compared, so only groups of the controller named
            // at index 0 are removed.
            FieldValue[] controllerIdentifier = Resource["Controllers"];
            HashSet<String> refreshParent = new HashSet<string>();
            var nav = new ControllerNavigator("c:actions");
            // The same removal runs against the stored controller and then the cached one, adding
            // to the same refreshParent set.
            nav.Run(delegate {
                RemoveActionGroup(nav, controllerIdentifier, data, refreshParent);
            });
            var cacheNav = new CacheControllersNavigator("c:actions");
            cacheNav.Run(delegate {
                RemoveActionGroup(cacheNav, controllerIdentifier, data, refreshParent);
            });
            RESTfulResult = new {
                success = true,
                refreshParent = refreshParent
            };
        }

        /// <summary>
        /// Handles each item independently; items whose href does not match, or that belong to
        /// another controller, are skipped. For example, ".../controllers/Orders/action-groups/ag2"
        /// gives controller "Orders" and group "ag2", which is removed when the current controller
        /// is "Orders".
        /// </summary>
        protected void RemoveActionGroup(DataNavigator nav, FieldValue[] controllerIdentifier, JArray data, HashSet<string> refreshParent) {
            foreach (var item in data) {
                string href = Convert.ToString(item.SelectToken("_links.self.href"));
                // The ActionGroup group runs to the end of the href because of the $ anchor, so
                // any further path segments become part of it.
                Match match = Regex.Match(href, @"/controllers/(?'Controller'.+?)/action-groups/(?'ActionGroup'.+?)$");
                if (match.Success) {
                    string controller = match.Groups["Controller"].Value;
                    string actionGroup = match.Groups["ActionGroup"].Value;
                    if (controller.Equals(controllerIdentifier[0].Value)) {
                        refreshParent.Add(href);

                        // The group is deleted only if found, but EndSelect runs either way to
                        // close the selection.
                        if (nav.SelectAndMoveNext("c:actionGroup[@id='{0}']", actionGroup))
                            nav.Delete();
                        nav.EndSelect();

                        // Records the delete for logging, naming the removed group in the
                        // transaction target.
                        nav.Transaction = new StudioTransaction { Controller = true, ActionGroup = true, Kind = LogTransactionKind.Delete };
                        nav.Transaction.Target["actionGroup"] = actionGroup;

                        // Flags the resource as moved when the group being served is the one just
                        // removed.
                        if (href == Resource.SelfUrl)
                            Resource.WasMoved = true;
                    }
                }
            }
        }
        #endregion
        #region GetData
        [Rule("GetData")]
        public void GetDataImplementation(ActionGroupsModel instance) {
            ResultSetArray = AllActionGroups();
        }

        public List<ActionGroupsModel> AllActionGroups() {
            var results = new List<ActionGroupsModel>();
            // A null identifier means no single group was requested, so every group of the
            // controller is listed.
            FieldValue[] actionGroupIdentifier = Resource.LookupNavigationIdentifier("ActionGroups");
            var nav = new ControllerNavigator("c:actions/c:actionGroup", actionGroupIdentifier, "[@id='{0}']");
            try {
                // For each group, a probe for a first c:action child sets HasActions; EndSelect
                // returns the navigator to the group before its attributes are read.
                while (nav.MoveNext()) {
                    nav.Select("c:action");
                    var hasActions = nav.MoveNext();
                    nav.EndSelect();
                    var model = new ActionGroupsModel {
                        Id = nav.GetAttribute("id"),
                        Scope = nav.GetAttribute("scope"),
                        HeaderText = nav.GetAttribute("headerText"),
                        Flat = nav.GetAttribute("flat") == "true",
                        HasActions = hasActions
                    };
                    results.Add(model);
                }
            }
            catch (Exception) { }
            // A 404 is raised only when a specific group was requested and none was found; an
            // empty full list is returned as is.
            if (results.Count == 0 && actionGroupIdentifier != null)
                RESTfulResource.ThrowError(404, "invalid_path", @"The '{0}' action group does not exist in the '{1}' controller.", actionGroupIdentifier[0].Value, nav.ControllerName);
            return results;
        }
        #endregion
        #region copy

        [Rule("copy")]
        public void copyImplementation(ActionGroupsModel target) {
            // Copy is a drop with move set to false.
            DropNodes(target, false);
        }

        #endregion
        #region Update

        [Rule("Update")]
        public void UpdateImplementation(ActionGroupsModel actionGroup) {
            PreventDefault();
            FieldValue[] actionGroupIdentifier = Resource["ActionGroups"];
            // Only the stored-controller run carries a transaction; the cache run edits without
            // one.
            var nav = new ControllerNavigator("c:actions/c:actionGroup", actionGroupIdentifier, "[@id='{0}']") {
                Transaction = new StudioTransaction { Log = StudioLog.Controllers, Kind = LogTransactionKind.Update, Controller = true, ActionGroup = true }
            };
            nav.Run(delegate {
                PersistModifiedProperties(nav, actionGroup);
            });
            var cacheNav = new CacheControllersNavigator("c:actions/c:actionGroup", actionGroupIdentifier, "[@id='{0}']");
            cacheNav.Run(delegate {
                PersistModifiedProperties(cacheNav, actionGroup);
            });
        }

        /// <summary>
        /// Writes only the fields the model marks as Modified, so untouched attributes keep their
        /// XML values.
        /// </summary>
        protected void PersistModifiedProperties(DataNavigator nav, ActionGroupsModel actionGroup) {
            if (actionGroup[ActionGroupsDataField.Id].Modified)
                nav.SetAttribute("id", actionGroup.Id, "ActionGroupId");
            if (actionGroup[ActionGroupsDataField.Scope].Modified) {
                // An empty scope becomes "Custom" in the model too, so the second run writes the
                // same value.
                if (String.IsNullOrEmpty(actionGroup.Scope))
                    actionGroup.Scope = "Custom";
                nav.SetAttribute("scope", actionGroup.Scope, "Scope");
            }
            if (actionGroup[ActionGroupsDataField.HeaderText].Modified)
                nav.SetAttribute("headerText", actionGroup.HeaderText, "HeaderText");
            if (actionGroup[ActionGroupsDataField.Flat].Modified) {
                // False is turned into null before writing, which matches GetData treating
                // anything other than "true" as not flat.
                if (actionGroup.Flat == false)
                    actionGroup.Flat = null;
                nav.SetAttribute("flat", actionGroup.Flat, "Flat");
            }
        }
        #endregion
        #region Insert

        [Rule("Insert")]
        public void InsertImplementation(ActionGroupsModel actionGroup) {
            PreventDefault();
            HashSet<String> selectIdentifiers = new HashSet<string>();
            // The request's own URL is always in refreshParent, even if nothing is created.
            HashSet<string> refreshParent = new HashSet<string>(new[] { Resource.SelfUrl });
            var controllerIdentifier = Resource["Controllers"];
            // "." starts at the controller itself, so the actions element can be ensured and then
            // entered.
            var nav = new ControllerNavigator(".");
            nav.Run(delegate {
                CreateActionGroup(nav, actionGroup, selectIdentifiers);
            });
            var cacheNav = new CacheControllersNavigator(".");
            cacheNav.Run(delegate {
                CreateActionGroup(cacheNav, actionGroup, selectIdentifiers);
            });
            RESTfulResult = new {
                success = true,
                refreshParent = refreshParent,
                selectIdentifier = selectIdentifiers
            };
        }

        protected void CreateActionGroup(DataNavigator nav, ActionGroupsModel actionGroup, HashSet<string> selectIdentifiers) {
            // The actions element is ensured first, so the following select can find a place to
            // append the group.
            nav.EnsureElement("actions");
            if (nav.SelectAndMoveNext("c:actions")) {
                string actionGroupIdentifier = actionGroup.Id;
                if (String.IsNullOrEmpty(actionGroup.Scope))
                    actionGroup.Scope = "Custom";
                // The markup starts from the model's Id, which may be empty.
                string newMarkup = String.Format(@"<actionGroup id=""{0}"" xmlns=""urn:schemas-velsalia-com:data-aquarium""/>", actionGroupIdentifier);
                // The id is passed by ref, so whatever EnsureUniqueIdentifier settles on becomes
                // the id used for the model, the selection and the response.
                newMarkup = nav.EnsureUniqueIdentifier(newMarkup, ref actionGroupIdentifier, "c:actionGroup/@id", "ag100");
                // Writing the chosen id back means the cache run starts from the id the first run
                // picked.
                actionGroup.Id = actionGroupIdentifier;
                nav.Append(newMarkup);
                nav.Transaction = new StudioTransaction {
                    Log = StudioLog.Controllers,
                    Kind = LogTransactionKind.Insert,
                    KindAttributeName = "type",
                    KindAttributeValue = "actionGroup",
                    Controller = true
                };
                // last() is the group appended just above, so the modified properties land on the
                // new element.
                if (nav.SelectAndMoveNext("c:actionGroup[last()]"))
                    PersistModifiedProperties(nav, actionGroup);
                nav.EndSelect();
                // Because selectIdentifiers is a set, an id chosen identically by both runs is
                // reported once.
                selectIdentifiers.Add(actionGroupIdentifier);
            }
            nav.EndSelect();
        }
        #endregion
        #region Delete

        [Rule("Delete")]
        public void DeleteImplementation(ActionGroupsModel instance) {
            PreventDefault();
            // Points the generic data parameter at this resource, so removeImplementation deletes
            // the group named by the current URL.
            UseSelfAsGenericDataParameter();
            removeImplementation(instance);
        }
        #endregion

        #region createAction

        [Rule("createAction")]
        public void createActionImplementation(ActionGroupsModel instance) {
            HashSet<String> selectIdentifiers = new HashSet<string>();
            HashSet<string> refreshParent = new HashSet<string>(new[] { Resource.SelfUrl });
            var controllerIdentifier = Resource["Controllers"];
            FieldValue[] actionGroupIdentifier = Resource["ActionGroups"];
            // The group id is formatted straight into the path, so an identifier must be present
            // at index 0.
            string xpath = String.Format("c:actions/c:actionGroup[@id='{0}']", actionGroupIdentifier[0].Value);
            var nav = new ControllerNavigator(xpath);
            nav.Run(delegate {
                CreateAction(nav, selectIdentifiers);
            });
            var cacheNav = new CacheControllersNavigator(xpath);
            cacheNav.Run(delegate {
                CreateAction(cacheNav, selectIdentifiers);
            });
            RESTfulResult = new {
                success = true,
                refreshParent = refreshParent,
                selectIdentifier = selectIdentifiers
            };
        }

        protected void CreateAction(DataNavigator nav, HashSet<string> selectIdentifiers) {
            // Every new action starts from "a100" and is made unique within the group by
            // EnsureUniqueIdentifier.
            string actionIdentifier = "a100";
            string newMarkup = String.Format(@"<action id=""{0}"" xmlns=""urn:schemas-velsalia-com:data-aquarium""/>", actionIdentifier);
            newMarkup = nav.EnsureUniqueIdentifier(newMarkup, ref actionIdentifier, "c:action/@id", "a100");
            nav.Append(newMarkup);
            // Gives the appended action a Custom command, its id as header text, and "Any" for
            // whenLastCommandName.
            if (nav.SelectAndMoveNext("c:action[last()]")) {
                nav.SetAttribute("commandName", "Custom");
                nav.SetAttribute("headerText", actionIdentifier);
                nav.SetAttribute("whenLastCommandName", "Any");
            }
            nav.EndSelect();
            nav.Transaction = new StudioTransaction {
                Log = StudioLog.Controllers,
                Kind = LogTransactionKind.Insert,
                KindAttributeName = "type",
                KindAttributeValue = "action",
                Controller = true,
                ActionGroup = true
            };
            // The logged values repeat the defaults just written, so the log describes the new
            // action fully.
            nav.Transaction.Values.AddRange(new[] {
                new StudioLogValue { Name = "ActionId", Value = actionIdentifier },
                new StudioLogValue { Name = "CommandName", Value = "Custom" },
                new StudioLogValue { Name = "HeaderText", Value = actionIdentifier },
                new StudioLogValue { Name = "WhenLastCommandName", Value = "Any" }
            });
            selectIdentifiers.Add(actionIdentifier);
        }
        #endregion
        #region rename
        [Rule("rename")]
        public void renameImplementation(ActionGroupsModel instance) {
            // An empty new identifier makes ChangeActionGroupIdentifier delete the group instead
            // of renaming it.
            string newIdentifier = (string)SelectFieldValue("Parameters_NewIdentifier");
            FieldValue[] controllerIdentifier = Resource["Controllers"];
            FieldValue[] actionGroupIdentifier = Resource["ActionGroups"];
            string oldIdentifier = (string)actionGroupIdentifier[0].Value;
            HashSet<string> refreshParent = new HashSet<string>(new[] { Resource.SelfUrl });
            string xpath = String.Format("c:actions/c:actionGroup", actionGroupIdentifier[0].Value);
            var nav = new ControllerNavigator(xpath, actionGroupIdentifier, "[@id='{0}']");
            nav.Run(delegate {
                // The rename transaction is set only in the stored-controller run.
                nav.Transaction = new StudioTransaction {
                    Log = StudioLog.Controllers,
                    Kind = LogTransactionKind.Rename,
                    Controller = true,
                    ActionGroup = true,
                    KindValue = newIdentifier
                };
                ChangeActionGroupIdentifier(nav, oldIdentifier, newIdentifier, refreshParent);
            });
            var cacheNav = new CacheControllersNavigator(xpath, actionGroupIdentifier, "[@id='{0}']");
            cacheNav.Run(delegate {
                ChangeActionGroupIdentifier(cacheNav, oldIdentifier, newIdentifier, refreshParent);
            });
            // The resource itself is renamed after both XML runs finish.
            RenameResource(newIdentifier);
            RESTfulResult = new {
                success = true,
                refreshParent = refreshParent,
                selectIdentifier = new[] { newIdentifier }
            };
        }

        /// <summary>
        /// Besides changing the group id, it renames every c:field whose items use the Actions
        /// style and that is named after the old group id. It also renames each c:dataField bound
        /// to that field. A refresh URL is added for every field and data field touched.
        /// </summary>
        public void ChangeActionGroupIdentifier(DataNavigator nav, string oldIdentifier, string newIdentifier, HashSet<string> refreshParent) {
            if (String.IsNullOrEmpty(newIdentifier)) {
                nav.Delete();
            }
            else {
                nav.SetAttribute("id", newIdentifier);
            }
            nav.Select("ancestor::c:dataController//c:field[@name='{0}' and c:items/@style='Actions']", oldIdentifier);
            while (nav.MoveNext()) {
                nav.SetAttribute("name", newIdentifier);
                // The refresh URL is built from the self URL and keyed by the old field name,
                // which the client still holds.
                refreshParent.Add(ExtendResourceUrl(Resource.SelfUrl, @"/controllers/(.+?)/", @"fields/{0}", oldIdentifier));
                nav.Transaction = new StudioTransaction {
                    Log = StudioLog.Controllers,
                    Kind = LogTransactionKind.Rename,
                    Controller = true,
                    Field = true,
                    KindValue = newIdentifier
                };
                nav.Transaction.Target["field"] = oldIdentifier;
                // This nested selection runs inside the field loop; the EndSelect after the inner
                // loop closes it before the next field.
                nav.Select("ancestor::c:dataController//c:dataField[@fieldName='{0}']", oldIdentifier);
                while (nav.MoveNext()) {
                    nav.SetAttribute("fieldName", newIdentifier);
                    string category = null;
                    if (nav.SelectAndMoveNext("ancestor::c:category"))
                        category = nav.GetAttribute("id");
                    nav.EndSelect();
                    string view = null;
                    if (nav.SelectAndMoveNext("ancestor::c:view"))
                        view = nav.GetAttribute("id");
                    nav.EndSelect();
                    // A data field outside a category maps to views/{view}/data-fields/{name};
                    // inside one it maps to views/{view}/categories/{category}/data-fields/{name}.
                    if (String.IsNullOrEmpty(category))
                        refreshParent.Add(ExtendResourceUrl(Resource.SelfUrl, @"/controllers/(.+?)/", @"views/{0}/data-fields/{1}", view, oldIdentifier));
                    else
                        refreshParent.Add(ExtendResourceUrl(Resource.SelfUrl, @"/controllers/(.+?)/", @"views/{0}/categories/{1}/data-fields/{2}", view, category, oldIdentifier));
                }
                nav.EndSelect();
            }
            nav.EndSelect();
        }
        #endregion
        #region move

        [Rule("move")]
        public void moveImplementation(ActionGroupsModel target) {
            DropNodes(target, true);
        }

        public void DropNodes(ActionGroupsModel target, bool move) {
            var data = ReadGenericDataParameter();
            FieldValue[] controllerIdentifier = Resource["Controllers"];
            FieldValue[] actionGroupIdentifier = Resource["ActionGroups"];
            HashSet<String> selectIdentifiers = new HashSet<string>();
            HashSet<string> refreshParent = new HashSet<string>();
            HashSet<string> refreshChildren = new HashSet<string>();
            // Without a group in the URL the drop target is the actions list, where groups are
            // dropped; with one, the target is that group.
            string xpath = (actionGroupIdentifier == null) ? "c:actions" : "c:actions/c:actionGroup";
            // RequiredNodes names the actions element the navigator needs before the drop runs.
            var nav = new ControllerNavigator(xpath, actionGroupIdentifier, "[@id='{0}']") { RequiredNodes = "actions" };
            nav.Run(delegate {
                DropNodes(nav, move, controllerIdentifier, actionGroupIdentifier, data, selectIdentifiers, refreshParent, refreshChildren);
            });
            var cacheNav = new CacheControllersNavigator(xpath, actionGroupIdentifier, "[@id='{0}']") { RequiredNodes = "actions" };
            cacheNav.Run(delegate {
                DropNodes(cacheNav, move, controllerIdentifier, actionGroupIdentifier, data, selectIdentifiers, refreshParent, refreshChildren);
            });
            RESTfulResult = new {
                success = true,
                refreshParent = refreshParent,
                refreshChildren = refreshChildren,
                selectIdentifier = selectIdentifiers
            };
        }

        /// <summary>
        /// Each dropped item is handled by its href shape. Action hrefs copy or move an action into
        /// the current group. Group hrefs either append the group to the actions list or, on a move
        /// onto another group, insert it before that group.
        /// </summary>
        public void DropNodes(ControllerNavigator nav, bool move, FieldValue[] controllerIdentifier, FieldValue[] actionGroupIdentifier, JArray data, HashSet<string> selectIdentifiers, HashSet<string> refreshParent, HashSet<string> refreshChildren) {
            foreach (var item in data) {
                string href = Convert.ToString(item.SelectToken("_links.self.href"));
                Match match = Regex.Match(href, @"/controllers/(?'Controller'.+?)/action-groups/(?'ActionGroup'.+?)/actions/(?'Action'.+?)$");
                if (match.Success) {
                    string controller = match.Groups["Controller"].Value;
                    string actionGroup = match.Groups["ActionGroup"].Value;
                    string action = match.Groups["Action"].Value;
                    bool sameController = controller.Equals(controllerIdentifier[0].Value);
                    ControllerNavigator sourceNav = nav;
                    // A source in another controller is read through a cache navigator filtered to
                    // that controller and positioned on its actions element.
                    if (!sameController) {
                        // the source is from a different controller
                        sourceNav = new CacheControllersNavigator("c:actions", new[] { new FieldValue("Controller", controller) }, null);
                        sourceNav.MoveNext();
                    }
                    string sourceMarkup = String.Empty;
                    // The path climbs to the data controller first, so it works whether the
                    // navigator stands on actions or on a group.
                    if (sourceNav.SelectAndMoveNext("ancestor::c:dataController/c:actions/c:actionGroup[@id='{0}']/c:action[@id='{1}']", actionGroup, action)) {
                        sourceMarkup = sourceNav.OuterXml;
                        // Only a same-controller move deletes the source action; a move from
                        // another controller leaves it in place.
                        if (move) {
                            if (sameController)
                                sourceNav.Delete();
                        }
                    }
                    sourceNav.EndSelect();

                    if (!String.IsNullOrEmpty(sourceMarkup)) {
                        // ensure unique action
                        string actionIdentifier = action;
                        // The action id is made unique among the target group's actions, keeping
                        // the dropped id when free.
                        sourceMarkup = nav.EnsureUniqueIdentifier(sourceMarkup, ref actionIdentifier, "c:action/@id", "a100");
                        selectIdentifiers.Add(actionIdentifier);
                        // log the insert
                        var values = new[] {
                            new StudioLogValue { Name = "controller", Value = controller },
                            new StudioLogValue { Name = "actionGroup", Value = actionGroup },
                            new StudioLogValue { Name = "action", Value = action },

                        };
                        // The log kind distinguishes move from copy, and the appended node carries
                        // the source controller, group and action as log values.
                        nav.Transaction = new StudioTransaction {
                            Kind = move ? LogTransactionKind.PasteAndMove : LogTransactionKind.PasteAndCopy,
                            Controller = true,
                            ActionGroup = true
                        };
                        nav.Append(sourceMarkup, values);
                        selectIdentifiers.Add(actionIdentifier);
                        refreshParent.Add(href);
                        refreshChildren.Add(Resource.SelfUrl);
                    }
                }
                else {
                    match = Regex.Match(href, @"/controllers/(?'Controller'.+?)/action-groups/(?'ActionGroup'.+?)$");
                    if (match.Success) {
                        string controller = match.Groups["Controller"].Value;
                        string actionGroup = match.Groups["ActionGroup"].Value;
                        bool sameController = controller.Equals(controllerIdentifier[0].Value);
                        // A group dropped on itself is never deleted and never inserted.
                        bool onItself = sameController && actionGroupIdentifier != null && actionGroup.Equals(actionGroupIdentifier[0].Value);
                        string sourceMarkup = null;
                        ControllerNavigator sourceNav = nav;
                        if (!sameController) {
                            // the source is from a different controller
                            sourceNav = new CacheControllersNavigator("c:actions", new[] { new FieldValue("Controller", controller) }, null);
                            sourceNav.MoveNext();
                        }
                        if (sourceNav.SelectAndMoveNext("ancestor-or-self::c:actions/c:actionGroup[@id='{0}']", actionGroup)) {
                            sourceMarkup = sourceNav.OuterXml;
                            if (move && !onItself) {
                                sourceNav.Delete();
                            }
                        }
                        sourceNav.EndSelect();
                        if (!String.IsNullOrEmpty(sourceMarkup)) {
                            // With no target group, the dropped group is appended to the actions
                            // list.
                            if (actionGroupIdentifier == null) {
                                refreshChildren.Add(Resource.SelfUrl);
                                string newActionGroupIdentifier = actionGroup;
                                // Only a copy gets a fresh unique id; a move keeps the dragged
                                // group's id.
                                if (!move)
                                    sourceMarkup = nav.EnsureUniqueIdentifier(sourceMarkup, ref newActionGroupIdentifier, "c:actionGroup/@id", "ag100");
                                selectIdentifiers.Add(newActionGroupIdentifier);
                                nav.Transaction = new StudioTransaction {
                                    Kind = move ? LogTransactionKind.PasteAndMove : LogTransactionKind.PasteAndCopy,
                                    Controller = true
                                };
                                var values = new[] {
                                    new StudioLogValue { Name = "controller", Value = controller },
                                    new StudioLogValue { Name = "actionGroup", Value = actionGroup }
                                };
                                nav.Append(sourceMarkup, values);
                                if (nav.SelectAndMoveNext("ancestor-or-self::c:actions/c:actionGroup[@id='{0}']", newActionGroupIdentifier)) {
                                    string scope = nav.GetAttribute("scope");
                                    // A non-ActionBar scope that another group already uses is
                                    // switched to ActionBar. For example, copying a group with
                                    // scope "Grid" where another "Grid" group exists turns the
                                    // copy into ActionBar, with its id as header text if it has
                                    // none.
                                    if (scope != "ActionBar") {
                                        bool sameScopeExists = nav.SelectAndMoveNext("ancestor-or-self::c:actions/c:actionGroup[@scope='{0}' and @id!='{1}']", scope, newActionGroupIdentifier);
                                        nav.EndSelect();
                                        if (sameScopeExists) {
                                            nav.SetAttribute("scope", "ActionBar");
                                            if (String.IsNullOrEmpty(nav.GetAttribute("headerText")))
                                                nav.SetAttribute("headerText", newActionGroupIdentifier);
                                        }
                                    }
                                }
                                nav.EndSelect();
                            }
                            else if (move && !actionGroup.Equals(actionGroupIdentifier[0].Value)) {
                                nav.Transaction = new StudioTransaction {
                                    Kind = LogTransactionKind.Before,
                                    Controller = true,
                                    ActionGroup = true
                                };
                                var values = new[] {
                                    new StudioLogValue { Name = "controller", Value = controller },
                                    new StudioLogValue { Name = "actionGroup", Value = actionGroup }
                                };
                                nav.InsertBefore(sourceMarkup, values);
                                refreshParent.Add(href);
                                selectIdentifiers.Add(actionGroup);
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}

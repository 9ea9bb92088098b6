/*
 * Serves the REST resource for the items of one static lookup field, the c:items/c:item children
 * of a c:fields/c:field element in controller XML, where each item is addressed by its zero-based
 * position. Insert is blocked. Delete, remove, move, copy, update and read all act on these items.
 * The remove, move and update rules each run the same worker twice, first through a
 * ControllerNavigator and then through a CacheControllersNavigator. Both passes share the same
 * HashSets, so the refresh and selection hrefs they collect are merged without duplicates before
 * RESTfulResult is set. Items named in a request are found by parsing each entry's self href into
 * controller, field and item index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json.Linq;
using PelneLia.Data;
using PelneLia.Models;
using PelneLia.Services.Rest;
using System.Text.RegularExpressions;

namespace PelneLia.Rules {
    /// <summary>
    /// Work class for Field Items. The Field Items service allows users to manage the lookup table for static lookup fields in Studio.
    /// </summary>
    public class FieldItemsBusinessRules : SharedBusinessRules {
        
        [Rule("Insert")]
        public void InsertImplementation(FieldItemsModel instance) {
            // omit the generated code which inserts new fieldItems because it should not be supported for this resource
            PreventDefault();
        }
        
        [Rule("remove")]
        public void removeImplementation(FieldItemsModel instance) {
            // Each entry in the data array is expected to carry a _links.self.href that names the
            // field item to remove.
            JArray data = ReadGenericDataParameter();
            FieldValue[] controllerIdentifier = Resource["Controllers"];
            FieldValue[] fieldIdentifier = Resource["Fields"];
            FieldValue[] fieldItemIdentifier = Resource["FieldItems"];
            // These sets are filled by both navigator passes. Being HashSets, an href added in
            // both passes appears once in the result.
            HashSet<string> selectIdentifiers = new HashSet<string>();
            HashSet<string> refreshParent = new HashSet<string>();
            HashSet<string> refreshChildren = new HashSet<string>();
            string xpath = "c:fields/c:field";

            // The navigator is built from the fields path, the field identifier and a name
            // predicate. The removal itself runs inside the delegate handed to Run.
            ControllerNavigator nav = new ControllerNavigator(xpath, fieldIdentifier, "[@name='{0}']");
            nav.Run(delegate() {
                RemoveFieldItem(nav, controllerIdentifier, fieldIdentifier, fieldItemIdentifier, data, selectIdentifiers, refreshParent, refreshChildren);
            });

            // The same removal is repeated through the cache navigator with the same data and the
            // same result sets.
            CacheControllersNavigator cacheNav = new CacheControllersNavigator(xpath, fieldIdentifier, "[@name='{0}']");
            cacheNav.Run(delegate() {
                RemoveFieldItem(cacheNav, controllerIdentifier, fieldIdentifier, fieldItemIdentifier, data, selectIdentifiers, refreshParent, refreshChildren);
            });
            // Remove never adds to selectIdentifiers or refreshChildren, so those arrays are
            // returned empty.
            RESTfulResult = new {
                RefreshGrid = true,
                RefreshLevelsToParent = refreshParent,
                RefreshLevelsToChildren = refreshChildren,
                SelectLevelsByElementId = selectIdentifiers
            };
        }
        /// <summary>
        /// Works in two phases. It first turns every href into an item value, and only then deletes
        /// items by value. Because deletion happens after all lookups, removing one item cannot
        /// shift the positions that later hrefs refer to.
        /// </summary>
        public void RemoveFieldItem(ControllerNavigator nav, FieldValue[] controllerIdentifier, FieldValue[] fieldIdentifier, FieldValue[] fieldItemIdentifier, JArray data, HashSet<string> selectIdentifiers, HashSet<string> refreshParent, HashSet<string> refreshChildren) {
            List<string[]> affectedLinks = new List<string[]>();
            foreach (JToken item in data) {
                string hrefValue = Convert.ToString(item.SelectToken("_links.self.href"));
                // The groups are lazy and the pattern is anchored at the end. For example,
                // "/controllers/Orders/fields/Status/field-items/2" yields Controller "Orders",
                // FieldName "Status" and FieldItem "2".
                Match match = Regex.Match(hrefValue, @"/controllers/(?'Controller'.+?)/fields/(?'FieldName'.+?)/field-items/(?'FieldItem'.+?)$");
                if (match.Success) {
                    string referencedController = match.Groups["Controller"].Value;
                    string referencedFieldName = match.Groups["FieldName"].Value;
                    string referencedFieldItemIndex = match.Groups["FieldItem"].Value;
                    ControllerNavigator referencedFieldControllerNav = nav;
                    // A link into another controller gets its own navigator opened on that
                    // controller's c:fields, so the lookup below runs in the right document.
                    if (!referencedController.Equals(controllerIdentifier[0].Value)) {
                        referencedFieldControllerNav = new ControllerNavigator("c:fields", new FieldValue[] { new FieldValue("Controller", referencedController) }, null);
                        referencedFieldControllerNav.MoveNext();
                    }
                    // XPath positions start at 1, so href index 2 selects c:item[3]. A non-numeric
                    // index makes Convert.ToInt32 throw.
                    if (referencedFieldControllerNav.SelectAndMoveNext("ancestor::c:dataController/c:fields/c:field[@name='{0}']/c:items/c:item[{1}]", referencedFieldName, Convert.ToInt32(referencedFieldItemIndex) + 1)) {
                        // Each entry stores the controller, the field and the item's value
                        // attribute, which is used to find the item again in the second phase.
                        affectedLinks.Add(new string[] { referencedController, referencedFieldName, referencedFieldControllerNav.GetAttribute("value") });
                        refreshParent.Add(hrefValue);
                    }
                    referencedFieldControllerNav.EndSelect();
                    // Flags the resource when the item being removed is the one this request
                    // addresses.
                    if (hrefValue == Resource.SelfUrl) {
                        Resource.WasMoved = true;
                    }
                }
            }
            if (affectedLinks.Count > 0) {
                foreach (string[] affectedLink in affectedLinks) {
                    string referencedController = affectedLink[0];
                    string referencedFieldName = affectedLink[1];
                    string referencedFieldItemValue = affectedLink[2];
                    // Deletion and logging happen only for links whose controller matches the
                    // request's controller.
                    if (referencedController.Equals(controllerIdentifier[0].Value)) {
                        if (nav.SelectAndMoveNext("ancestor::c:dataController/c:fields/c:field[@name='{0}']/c:items/c:item[@value='{1}']", referencedFieldName, referencedFieldItemValue)) {
                            nav.Delete();
                        }
                        nav.EndSelect();
                        // Configure logging event for field item removal
                        nav.Transaction = new StudioTransaction() {
                            Log = StudioLog.Controllers,
                            Kind = LogTransactionKind.Delete,
                            Controller = true,
                            Field = true,
                            Item = true
                        };
                        // The log entry targets the controller, field and value of the removed
                        // item, not its position.
                        nav.Transaction.ChangeTarget("controller", referencedController);
                        nav.Transaction.ChangeTarget("field", referencedFieldName);
                        nav.Transaction.ChangeTarget("item", referencedFieldItemValue);
                    }
                }
            }
        }
        
        /// <summary>
        /// The default handling is suppressed, and the work is delegated to the remove rule. That
        /// rule reads its items from the generic data parameter prepared by the call just before
        /// it.
        /// </summary>
        [Rule("Delete")]
        public void DeleteImplementation(FieldItemsModel instance) {
            PreventDefault();
            UseSelfAsGenericDataParameter();
            this.removeImplementation(instance);
        }
        
        [Rule("move")]
        public void moveImplementation(FieldItemsModel target) {
            // Passing true moves the dropped items. DropNodes with false copies them instead,
            // logging Copy and leaving the source items in place.
            DropNodes(target, true);
        }
        public void DropNodes(FieldItemsModel target, bool move) {
            // Uses the same two-pass arrangement as removeImplementation, with the sets shared
            // between the live and cache passes.
            JArray data = ReadGenericDataParameter();
            FieldValue[] controllerIdentifier = Resource["Controllers"];
            FieldValue[] fieldIdentifier = Resource["Fields"];
            FieldValue[] fieldItemIdentifier = Resource["FieldItems"];
            HashSet<string> selectIdentifiers = new HashSet<string>();
            HashSet<string> refreshParent = new HashSet<string>();
            HashSet<string> refreshChildren = new HashSet<string>();
            string xpath = "c:fields/c:field";

            ControllerNavigator nav = new ControllerNavigator(xpath, fieldIdentifier, "[@name='{0}']");
            nav.Run(delegate() {
                DropNodes(nav, move, controllerIdentifier, fieldIdentifier, fieldItemIdentifier, data, selectIdentifiers, refreshParent, refreshChildren);
            });

            CacheControllersNavigator cacheNav = new CacheControllersNavigator(xpath, fieldIdentifier, "[@name='{0}']");
            cacheNav.Run(delegate() {
                DropNodes(cacheNav, move, controllerIdentifier, fieldIdentifier, fieldItemIdentifier, data, selectIdentifiers, refreshParent, refreshChildren);
            });
            RESTfulResult = new {
                RefreshGrid = true,
                RefreshLevelsToParent = refreshParent,
                RefreshLevelsToChildren = refreshChildren,
                SelectLevelsByElementId = selectIdentifiers
            };
        }
        /// <summary>
        /// The first phase resolves each dropped href to its source item's value. The second phase
        /// finds the target item in the current field and inserts a copy of each source item before
        /// it. For a move, the source item is deleted as well.
        /// </summary>
        public void DropNodes(ControllerNavigator nav, bool move, FieldValue[] controllerIdentifier, FieldValue[] fieldIdentifier, FieldValue[] fieldItemIdentifier, JArray data, HashSet<string> selectIdentifiers, HashSet<string> refreshParent, HashSet<string> refreshChildren) {
            List<string[]> affectedLinks = new List<string[]>();
            foreach (JToken item in data) {
                string hrefValue = Convert.ToString(item.SelectToken("_links.self.href"));
                Match match = Regex.Match(hrefValue, @"/controllers/(?'Controller'.+?)/fields/(?'FieldName'.+?)/field-items/(?'FieldItem'.+?)$");
                if (match.Success) {
                    string referencedController = match.Groups["Controller"].Value;
                    string referencedFieldName = match.Groups["FieldName"].Value;
                    string referencedFieldItemIndex = match.Groups["FieldItem"].Value;
                    ControllerNavigator referencedFieldControllerNav = nav;
                    bool sameController = referencedController.Equals(controllerIdentifier[0].Value);
                    // sameField can only be true when the controller also matches, since a field
                    // name is meaningful only within its controller.
                    bool sameField = sameController && referencedFieldName.Equals(fieldIdentifier[0].Value);
                    if (!sameController) {
                        referencedFieldControllerNav = new ControllerNavigator("c:fields", new FieldValue[] { new FieldValue("Controller", referencedController) }, null);
                        referencedFieldControllerNav.MoveNext();
                    }
                    referencedFieldControllerNav.Select("ancestor::c:dataController/c:fields/c:field[@name='{0}']/c:items/c:item", referencedFieldName);
                    int pos = 0;
                    while (referencedFieldControllerNav.MoveNext()) {
                        // Positions are compared as text, so index "2" matches the third item, but
                        // "02" matches nothing.
                        if (pos.ToString() == referencedFieldItemIndex) {
                            affectedLinks.Add(new string[] { referencedController, referencedFieldName, referencedFieldControllerNav.GetAttribute("value") });
                            // A move within the same field does not add the source href to the
                            // parent refresh list. Moves across fields and all copies are handled
                            // differently.
                            if (move && !sameField) {
                                refreshParent.Add(hrefValue);
                            }
                            break;
                        }
                        pos++;
                    }
                    referencedFieldControllerNav.EndSelect();
                }
            }
            if (affectedLinks.Count > 0) {
                int pos = 0;
                // Walks the items of the current field to find the drop target, which is the item
                // whose position equals the resource's field item identifier.
                nav.Select("c:items/c:item");
                while (nav.MoveNext()) {
                    if (pos.Equals(fieldItemIdentifier[0].Value)) {
                        // The target's value is read before anything is inserted and is later used
                        // as the log target.
                        string itemValue = nav.GetAttribute("value");
                        refreshParent.Add(Resource.SelfUrl);
                        foreach (string[] affectedLink in affectedLinks) {
                            string referencedController = affectedLink[0];
                            string referencedFieldName = affectedLink[1];
                            string referencedFieldItemValue = affectedLink[2];
                            ControllerNavigator referencedFieldControllerNav = nav;
                            bool sameController = referencedController.Equals(controllerIdentifier[0].Value);
                            if (!sameController) {
                                referencedFieldControllerNav = new ControllerNavigator("c:fields", new FieldValue[] { new FieldValue("Controller", referencedController) }, null);
                                referencedFieldControllerNav.MoveNext();
                            }
                            // itemXml stays empty when the source item can no longer be found by
                            // value, and then nothing is inserted for that link.
                            string itemXml = string.Empty;
                            if (referencedFieldControllerNav.SelectAndMoveNext("ancestor::c:dataController/c:fields/c:field[@name='{0}']/c:items/c:item[@value='{1}']", referencedFieldName, referencedFieldItemValue)) {
                                // The source markup is captured before any delete, so a moved item
                                // can still be reinserted after it leaves its old place.
                                itemXml = referencedFieldControllerNav.OuterXml;
                                if (move) {
                                    referencedFieldControllerNav.Delete();
                                }
                            }
                            referencedFieldControllerNav.EndSelect();
                            if (!string.IsNullOrEmpty(itemXml)) {
                                // The target field is configured as a static lookup before the
                                // copied item is inserted into it.
                                nav.ConfigureFieldAsStaticLookup();
                                // Each copied item is inserted before the current target item.
                                nav.InsertBefore(itemXml);
                                // Configure logging event for field item move or copy
                                nav.Transaction = new StudioTransaction() {
                                    Log = StudioLog.Controllers,
                                    Kind = move ? LogTransactionKind.Move : LogTransactionKind.Copy,
                                    Controller = true,
                                    Field = true,
                                    Item = true
                                };
                                // The target item's value becomes the log target. The source
                                // controller, field and item value are added as extra values.
                                nav.Transaction.ChangeTarget("item", itemValue);
                                nav.Transaction.AddValue("controller", referencedController);
                                nav.Transaction.AddValue("field", referencedFieldName);
                                nav.Transaction.AddValue("item", referencedFieldItemValue);
                            }
                        }
                        // Reports where each dropped item now sits in the target field by counting
                        // its preceding c:item siblings. For example, an item with two siblings
                        // before it reports "2", which matches the zero-based indexes used in
                        // hrefs.
                        if (nav.SupportsLogging) {
                            foreach (string[] affectedLink in affectedLinks) {
                                if (nav.SelectAndMoveNext("ancestor::c:dataController/c:fields/c:field[@name='{0}']/c:items/c:item[@value='{1}']", fieldIdentifier[0].Value, affectedLink[2])) {
                                    selectIdentifiers.Add(Convert.ToString(nav.Iterator.Current.Evaluate("count(preceding-sibling::c:item)", nav.Resolver)));
                                }
                                nav.EndSelect();
                            }
                        }
                    }
                    // pos advances for every item, so only the item at the identified position is
                    // treated as the drop target.
                    pos++;
                }
                nav.EndSelect();
            }
        }
        
        [Rule("Update")]
        public void UpdateImplementation(FieldItemsModel fieldItem) {
            // Only the live navigator is given a transaction. The cache pass runs with none, which
            // is why PersistModifiedProperties checks for null.
            PreventDefault();
            FieldValue[] fieldIdentifier = Resource["Fields"];
            ControllerNavigator nav = new ControllerNavigator("c:fields/c:field", fieldIdentifier, "[@name='{0}']");
            nav.Transaction = new StudioTransaction() {
                Log = StudioLog.Controllers,
                Kind = LogTransactionKind.Update,
                Controller = true,
                Field = true,
                Item = true
            };
            nav.Run(delegate() {
                PersistModifiedProperties(nav, fieldItem);
            });

            CacheControllersNavigator cacheNav = new CacheControllersNavigator("c:fields/c:field", fieldIdentifier, "[@name='{0}']");
            cacheNav.Run(delegate() {
                PersistModifiedProperties(cacheNav, fieldItem);
            });
        }

        /// <summary>
        /// Finds the item at position fieldItem.Id and writes only the properties flagged as
        /// Modified, so unchanged attributes keep their stored values.
        /// </summary>
        protected void PersistModifiedProperties(DataNavigator nav, FieldItemsModel fieldItem) {
            int pos = 0;
            nav.Select("c:items/c:item");
            while (nav.MoveNext()) {
                // The comparison uses the position before it is incremented, so Id 0 matches the
                // first item. A null Id never matches.
                if ((fieldItem.Id == pos++) && fieldItem.Id.HasValue) {
                    if (nav.Transaction != null) {
                        // The log target is set from the item's value before any change, so a log
                        // entry for a changed Value still names the item as it was.
                        nav.Transaction.ChangeTarget("item", nav.GetAttribute("value"));
                    }
                    if (fieldItem[FieldItemsDataField.Value].Modified) {
                        nav.SetAttribute("value", fieldItem.Value, "Value");
                    }
                    if (fieldItem[FieldItemsDataField.Text].Modified) {
                        nav.SetAttribute("text", fieldItem.Text, "Text");
                        // Both paths leave the loop after the matched item, so at most one item is
                        // updated.
                        break;
                    }
                    break;
                }
            }
            nav.EndSelect();
        }
        
        [Rule("GetData")]
        public void GetDataImplementation(FieldItemsModel instance) {
            // The read rule returns either every item in the field or only the addressed one, as
            // decided by AllFieldItems.
            ResultSetArray = AllFieldItems();
        }
        
        /// <summary>
        /// Reads the field and item identifiers from the current resource. When there is no item
        /// identifier, every item is returned with Id set to its position. Otherwise only the item
        /// at that position is returned.
        /// </summary>
        public static List<FieldItemsModel> AllFieldItems() {
            List<FieldItemsModel> result = new List<FieldItemsModel>();
            FieldValue[] fieldIdentifier = RESTfulResource.Current.LookupNavigationIdentifier("Fields");
            FieldValue[] fieldItemIdentifier = RESTfulResource.Current.LookupNavigationIdentifier("FieldItems");
            // The field name is placed directly into the item path, so the navigator iterates that
            // field's items.
            ControllerNavigator nav = new ControllerNavigator(string.Format("c:fields/c:field[@name='{0}']/c:items/c:item", fieldIdentifier[0].Value));
            // Any exception during the walk is swallowed, and the items read so far are kept.
            try {
                int pos = 0;
                while (nav.MoveNext()) {
                    if ((fieldItemIdentifier == null) || pos.Equals(fieldItemIdentifier[0].Value)) {
                        FieldItemsModel model = new FieldItemsModel {
                            Id = pos,
                            Value = nav.GetAttribute("value"),
                            Text = nav.GetAttribute("text")
                        };

                        result.Add(model);
                    }
                    pos++;
                }
            }
            catch (Exception) {}
            // An empty result is an error only when a specific item was requested. A field with no
            // items and no item identifier returns an empty list.
            if ((result.Count == 0) && (fieldItemIdentifier != null)) {
                // For example, a field with three items and an item identifier of 5 produces an
                // empty list and this 404.
                RESTfulResource.ThrowError(404, "invalid_path", "The '{0}/{1}' field item does not exist in the '{2}' controller.", fieldIdentifier[0].Value, fieldItemIdentifier[0].Value, nav.ControllerName);
            }
            return result;
        }
    }
}

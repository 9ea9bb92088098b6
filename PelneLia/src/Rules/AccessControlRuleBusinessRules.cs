/*
 * Serves the access control rules kept in the project settings under
 * server.accessControlRules.rules, parsed as YAML or JSON, through handlers that read, insert,
 * update, rename, move, remove and delete them. Reads go through a parsed list that is cached and
 * tied to touch-settings.json. Each write re-reads the settings, edits the JSON tree and writes
 * the whole text back. A rule stores no id: its id comes from ProjectsModel.ToApiKey over its
 * trigger field and the set of ids already handed out in the same walk. Ids therefore depend on
 * array order, and wherever one is needed it is rebuilt by walking the rules from the start with a
 * fresh set.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.Web.Caching;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Text.RegularExpressions;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using PelneLia.Data;

using PelneLia.Models;

namespace PelneLia.Rules
{
    public class AccessControlRuleBusinessRules : SharedBusinessRules
    {

        [Rule("GetData")]
        public void GetDataImplementation(AccessControlRuleModel instance)
        {
            // The navigation identifier narrows the result to the one rule whose id matches its
            // first value. With no identifier, or with no matching rule, all rules are returned.
            ResultSetArray = AllRules(Resource.LookupNavigationIdentifier("AccessControlRule"));

        }

        /// <summary>
        /// Works over the cached rule list from AllRules.
        /// </summary>
        public static HashSet<string> TriggerFieldsOfACR(string controllerName) { return TriggerFieldsOfACR(controllerName, AllRules()); }

        /// <summary>
        /// Collects the trigger fields of rules for which AppliesToController(controllerName)
        /// holds. Rules that share a trigger field collapse into one entry, and the enabled flag is
        /// not checked here.
        /// </summary>
        public static HashSet<string> TriggerFieldsOfACR(string controllerName, List<AccessControlRuleModel> list)
        {
            var result = new HashSet<string>();
            foreach (var acr in list)
            {
                if (acr.AppliesToController(controllerName))
                {
                    result.Add(acr.TriggerField);
                }
            }
            return result;
        }

        public static List<AccessControlRuleModel> AllRules()
        {
            return AllRules(null);
        }

        public static List<AccessControlRuleModel> AllRules(FieldValue[] ruleIdentifier)
        {
            const string cacheKey = "touch-settings.json/access-control-rules";
            // HttpContext.Cache is application-wide, so every request reuses this list until the
            // cache entry is evicted.
            List<AccessControlRuleModel> rules = (List<AccessControlRuleModel>)HttpContext.Current.Cache[cacheKey];

            if (rules == null)
            {
                rules = new List<AccessControlRuleModel>();

                var project = ProjectsBusinessRules.FindProject();

                var settingsText = TextUtility.ParseYamlOrJson(project.ReadSettingsFieldValue());

                var acrNode = settingsText.SelectToken("server.accessControlRules.rules");

                if (acrNode != null)
                {
                    // A single rule written as an object is treated as a one-element list.
                    if (!(acrNode is JArray))
                    {
                        acrNode = new JArray(acrNode);
                    }

                    // ToApiKey is given every id issued so far in this pass. The walk must follow
                    // array order so these ids match the ones the write handlers rebuild.
                    HashSet<string> assignedIds = new HashSet<string>();
                    foreach (JToken acrToken in acrNode)
                    {
                        string triggerField = Convert.ToString(acrToken["triggerField"]);
                        string ruleId = ProjectsModel.ToApiKey(triggerField, assignedIds);

                        // A missing enabled value counts as true, and any access value other than
                        // deny reads as allow.
                        rules.Add(new AccessControlRuleModel
                        {
                            Id = ruleId,
                            TriggerField = triggerField,
                            Where = Convert.ToString(acrToken["where"]),
                            Controller = (string)acrToken["controller"],
                            Enabled = acrToken["enabled"] == null || Convert.ToBoolean(acrToken["enabled"]),
                            Access = Convert.ToString(acrToken["access"]) == "deny" ? "deny" : "allow",
                            Roles = (string)acrToken["roles"],
                            Comment = (string)acrToken["comment"]
                        });
                    }
                }
                // The list is cached even when the settings hold no rules. The dependency on
                // touch-settings.json in the app folder evicts the entry when that file changes.
                HttpContext.Current.Cache.Add(cacheKey, rules, new System.Web.Caching.CacheDependency(new System.Uri(System.IO.Path.Combine(project.GetAppFolder(), "touch-settings.json")).LocalPath), System.Web.Caching.Cache.NoAbsoluteExpiration, System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Normal, null);
            }

            // A match builds a new one-element list and leaves the cached list as it is. Only
            // ruleIdentifier[0] is compared.
            if (ruleIdentifier != null)
            {
                foreach (AccessControlRuleModel rule in rules)
                {
                    if (rule.Id.Equals(ruleIdentifier[0].Value))
                    {
                        rules = new List<AccessControlRuleModel> { rule };
                        break;
                    }
                }
            }

            return rules;
        }

        /// <summary>
        /// The rules of the settings; a single rule written as an object becomes a one-element list,
        /// as AllRules reads it.
        /// </summary>
        private static JArray RulesArray(JObject settings)
        {
            var node = settings.SelectToken("server.accessControlRules.rules");
            if (node != null && !(node is JArray))
            {
                var list = new JArray(node);
                // Replacing the node inside the tree makes edits to the returned array part of
                // settings, so the caller's settings.ToString() writes them back. A missing node
                // yields null.
                node.Replace(list);
                node = list;
            }
            return (JArray)node;
        }

        [Rule("Update")]
        public void UpdateImplementation(AccessControlRuleModel rule)
        {
            PreventDefault();

            // The rule to edit is named by the last segment of the self URL, which is its
            // positional id.
            var ruleID = Resource.SelfUrl.Split('/').Last();

            var project = ProjectsBusinessRules.FindProject();

            var settingsText = TextUtility.ParseYamlOrJson(project.ReadSettingsFieldValue());

            var acrNode = RulesArray(settingsText);

            if (acrNode != null)
            {
                var assignedIds = new HashSet<string>();
                // i tracks the array position of acrToken so the id can be rebuilt below.
                int i = 0; foreach (var acrToken in acrNode)
                {
                    var logicalId = ProjectsModel.ToApiKey((string)acrToken["triggerField"], assignedIds);
                    if (logicalId == ruleID)
                    {

                        // Only fields marked Modified are copied, so untouched keys keep their
                        // stored values.
                        if (rule[AccessControlRuleDataField.TriggerField].Modified)
                        {
                            acrToken["triggerField"] = rule.TriggerField;
                        }
                        if (rule[AccessControlRuleDataField.Where].Modified)
                        {
                            acrToken["where"] = rule.Where;
                        }
                        if (rule[AccessControlRuleDataField.Controller].Modified)
                        {
                            acrToken["controller"] = rule.Controller;
                        }
                        if (rule[AccessControlRuleDataField.Roles].Modified)
                        {
                            acrToken["roles"] = rule.Roles;
                        }
                        if (rule[AccessControlRuleDataField.Comment].Modified)
                        {
                            acrToken["comment"] = rule.Comment;
                        }
                        if (rule[AccessControlRuleDataField.Access].Modified)
                        {
                            acrToken["access"] = rule.Access;
                        }
                        if (rule[AccessControlRuleDataField.Enabled].Modified)
                        {
                            acrToken["enabled"] = rule.Enabled;
                        }

                        // A changed trigger field changes the id, and each id depends on all
                        // earlier rules. The ids of rules 0..i are therefore rebuilt from a
                        // cleared set, and the last one belongs to the edited rule.
                        assignedIds.Clear();
                        string newLogicalId = string.Empty; for (int k = 0; k <= i; k++)
                        {
                            newLogicalId = ProjectsModel.ToApiKey((string)acrNode[k]["triggerField"], assignedIds);
                        }
                        if (rule.Id != newLogicalId) rule.Id = newLogicalId;

                        // Settings are written only when a rule with the requested id is found;
                        // otherwise nothing changes.
                        project.WriteSettingsFieldValue(settingsText.ToString());
                        break;
                    }
                    i++;
                }
            }
        }

        [Rule("rename")]
        public void renameImplementation(AccessControlRuleModel rule)
        {
            var newName = ReadNewIdentifier();

            // we first have to update the target because otherwise it would not reflect the 
            // state after renaming
            rule.TriggerField = newName;
            UpdateImplementation(rule);

            // The last segment of the resource path is replaced with the id that
            // UpdateImplementation recomputed from the new trigger field.
            RenameResource(newName, (List<string> location) =>
            {
                location[location.Count - 1] = rule.Id;
            });
            RESTfulResult = new { IsValid = true, Self = new string[] { Resource.SelfUrl }, Reload = new string[] { rule.Id } };
        }

        [Rule("remove")]
        public void removeImplementation(AccessControlRuleModel instance)
        {

            var movedItemsSelfLinks = new HashSet<string>();
            ProjectsModel project = ProjectsBusinessRules.FindProject();

            JObject propertiesNode = TextUtility.ParseYamlOrJson(project.ReadSettingsFieldValue());

            var acrNode = RulesArray(propertiesNode);

            if (acrNode != null)
            {
                // Maps each current positional id to its array index, built in the same walk order
                // as AllRules.
                SortedDictionary<string, int> indexes = new SortedDictionary<string, int>();
                int index = 0;
                var assignedIds = new HashSet<string>();
                foreach (var acrToken in acrNode)
                {
                    var logicalId = ProjectsModel.ToApiKey((string)acrToken["triggerField"], assignedIds);
                    indexes[logicalId] = index++;
                }

                List<int> toRemove = new List<int>();

                // Each item names a rule by the last segment of its _links.self.href.
                JArray arr = ReadGenericDataParameter();

                foreach (JToken acrToken in arr)
                {
                    var link = Convert.ToString(acrToken.SelectToken("_links.self.href"));
                    // Every link is echoed back in Self, including links that match no rule.
                    movedItemsSelfLinks.Add(link);
                    var ruleId = link.Split('/').Last();
                    if (indexes.TryGetValue(ruleId, out index))
                    {
                        toRemove.Add(index);
                        Resource.WasMoved = true;
                    }
                }

                // Indexes are removed from highest to lowest, so each RemoveAt leaves the pending
                // positions unchanged. For indexes 1 and 3 of five rules, index 3 goes first and
                // index 1 still points at the right rule.
                toRemove.Sort();
                for (int i = toRemove.Count - 1; i >= 0; i--)
                {
                    acrNode.RemoveAt(toRemove[i]);
                }

                // The settings are written back even when no link matched.
                project.WriteSettingsFieldValue(propertiesNode.ToString());
            }
            RESTfulResult = new { IsValid = true, Self = movedItemsSelfLinks };
        }

        [Rule("Insert")]
        public void InsertImplementation(AccessControlRuleModel rule)
        {
            PreventDefault();
            var project = ProjectsBusinessRules.FindProject();

            var projectText = TextUtility.ParseYamlOrJson(project.ReadSettingsFieldValue());

            // Missing server and accessControlRules objects are created so that a rules array can
            // hang under them.
            JToken srvNode = projectText["server"];
            if (srvNode == null)
            {
                srvNode = new JObject();
                projectText["server"] = srvNode;
            }

            JToken acrNode = srvNode["accessControlRules"];
            if (acrNode == null) { acrNode = new JObject(); srvNode["accessControlRules"] = acrNode; }

            var rules = RulesArray(projectText);
            if (rules == null) { rules = new JArray(); acrNode["rules"] = rules; }

            var autoTriggerField = rule.TriggerField;
            var autoWhere = rule.Where;
            // $auto picks the first of UserID, UserName and UserEmail that no existing rule uses,
            // compared case-insensitively, and pairs it with the matching @BusinessRules_ where
            // value. If all three are taken, it falls back to FieldN with @BusinessRules_UserId.
            if (autoTriggerField == "$auto")
            {
                JToken userIdItem = rules.FirstOrDefault(item => Convert.ToString(item["triggerField"]).ToLower() == "userid");
                if (userIdItem == null)
                {
                    autoTriggerField = "UserID";
                    autoWhere = "@BusinessRules_UserId";
                }
                else
                {
                    JToken userNameItem = rules.FirstOrDefault(item => Convert.ToString(item["triggerField"]).ToLower() == "username");
                    if (userNameItem == null)
                    {
                        autoTriggerField = "UserName";
                        autoWhere = "@BusinessRules_UserName";
                    }
                    else
                    {
                        JToken userEmailItem = rules.FirstOrDefault(item => Convert.ToString(item["triggerField"]).ToLower() == "useremail");
                        if (userEmailItem == null)
                        {
                            autoTriggerField = "UserEmail";
                            autoWhere = "@BusinessRules_UserEmail";
                        }
                        else
                        {
                            int j = 1;
                            autoTriggerField = "Field" + j;
                            // With Field1 taken, the first pass sets Field1 again, because j++
                            // yields 1 before j becomes 2. The next pass tries Field2, and the
                            // loop stops at the first unused name.
                            while (rules.FirstOrDefault(item => Convert.ToString(item["triggerField"]).ToLower() == autoTriggerField.ToLower()) != null)
                            {
                                autoTriggerField = "Field" + (j++);
                            }
                            autoWhere = "@BusinessRules_UserId";
                        }
                    }
                }
                rule.TriggerField = autoTriggerField;
            }
            // autoWhere starts as the posted where value. A $auto where therefore changes only
            // when the trigger field was $auto too.
            if (rule.Where == "$auto")
            {
                rule.Where = autoWhere;
            }

            // Replaying ToApiKey over the existing rules fills assignedIds as AllRules would. The
            // appended rule then gets the id it will have on the next read.
            var assignedIds = new HashSet<string>();
            foreach (var ruleNode in rules)
            {
                ProjectsModel.ToApiKey((string)ruleNode["triggerField"], assignedIds);
            }
            rule.Id = ProjectsModel.ToApiKey(rule.TriggerField, assignedIds);

            // Only triggerField and where are stored. On read, a rule without enabled or access
            // counts as enabled and allowed.
            JObject newPropertyNode = new JObject();

            newPropertyNode["triggerField"] = rule.TriggerField;
            newPropertyNode["where"] = rule.Where;

            rules.Add(newPropertyNode);

            project.WriteSettingsFieldValue(projectText.ToString());
        }

        [Rule("move")]
        public void moveImplementation(AccessControlRuleModel target)
        {
            DropNodes(target, true);
        }

        public void DropNodes(AccessControlRuleModel target, Boolean move)
        {
            var oldSelfLinks = new HashSet<string>();
            oldSelfLinks.Add(Resource.SelfUrl);
            var movedItemsSelfLinks = new List<string>();

            // order maps each positional id to its rule object, and ruleOrder keeps array order.
            // The new array is rebuilt from both.
            SortedDictionary<string, JObject> order = new SortedDictionary<string, JObject>();
            List<string> ruleOrder = new List<string>();

            var project = ProjectsBusinessRules.FindProject();

            var settingsText = TextUtility.ParseYamlOrJson(project.ReadSettingsFieldValue());

            var acrNode = RulesArray(settingsText);

            if (acrNode != null)
            {
                var assignedIds = new HashSet<string>();
                foreach (JObject acrToken in acrNode)
                {
                    var logicalId = ProjectsModel.ToApiKey((string)acrToken["triggerField"], assignedIds);
                    ruleOrder.Add(logicalId);
                    order[logicalId] = acrToken;
                }
            }

            if (ruleOrder.Count > 0)
            {
                JArray arr = ReadGenericDataParameter();
                var selfRuleId = Resource.SelfUrl.Split('/').Last();
                foreach (JToken acrToken in arr)
                {
                    var link = Convert.ToString(acrToken.SelectToken("_links.self.href"));
                    // The id is whatever follows /access-control-rule/ up to the end of the link;
                    // links of any other shape are skipped.
                    var linkMatch = Regex.Match(link, "/access-control-rule/(?<RuleId>.+?)$");
                    if (linkMatch.Success)
                    {
                        var idValue = linkMatch.Groups["RuleId"].Value;

                        // Despite its name, movedItemsSelfLinks holds rule ids, and later it
                        // receives their recomputed ids.
                        movedItemsSelfLinks.Add(idValue);

                        // Each moved rule is taken out and reinserted just before the target rule;
                        // the target itself stays where it is.
                        var currIdx = ruleOrder.IndexOf(idValue);
                        // For order A, B, C, D with target D, dropping A and then B gives B, C, A,
                        // D and then C, A, B, D. Dropped rules land before the target in drop
                        // order, and the target itself is never moved.
                        if (currIdx != -1 && idValue != selfRuleId)
                        {
                            ruleOrder.RemoveAt(currIdx);
                            var targetIdx = ruleOrder.IndexOf(selfRuleId);
                            ruleOrder.Insert(targetIdx, idValue);
                        }
                    }
                }

                JArray newOrderArray = new JArray();
                foreach (var ruleId in ruleOrder)
                {
                    newOrderArray.Add(order[ruleId]);
                }

                // The whole rules node is replaced by the reordered array.
                settingsText["server"]["accessControlRules"]["rules"] = newOrderArray;

                project.WriteSettingsFieldValue(settingsText.ToString());

                // synch the order list            

                List<int> targetIndexes = new List<int>(0);
                // Because ids are positional, each moved rule's new position is looked up first.
                // Its new id is then read from ids rebuilt in the new order. An id that was not
                // found gets -1 and keeps its old value.
                foreach (string movedId in movedItemsSelfLinks)
                {
                    targetIndexes.Add(ruleOrder.IndexOf(movedId));
                }
                ruleOrder.Clear();

                var synchAssignedIds = new HashSet<string>();
                foreach (JObject acrToken in newOrderArray)
                {
                    var logicalId = ProjectsModel.ToApiKey((string)acrToken["triggerField"], synchAssignedIds);
                    ruleOrder.Add(logicalId);
                }
                for (int i = 0; i < movedItemsSelfLinks.Count; i++)
                {
                    if (targetIndexes[i] != -1)
                        movedItemsSelfLinks[i] = ruleOrder[targetIndexes[i]];
                }
            }
            // Self reports the target's own link, and Parent reports the moved rules' ids after
            // the reorder.
            RESTfulResult = new { IsValid = true, Self = oldSelfLinks, Parent = movedItemsSelfLinks };
        }

        [Rule("Delete")]
        public void DeleteImplementation(AccessControlRuleModel instance)
        {
            PreventDefault();
            // removeImplementation takes the rules to drop from the generic data parameter, so the
            // self link is supplied as that parameter first.
            UseSelfAsGenericDataParameter();
            removeImplementation(instance);
        }
    }
}

/*
 * Edits the business rules of controller XML documents as REST resources. The copy, move, remove,
 * rename, insert and update operations each run the same edit twice: once through a
 * ControllerNavigator and once through a CacheControllersNavigator, with each delegate capturing
 * its own navigator. Rules hold regular expressions for command name and argument.
 * _affectedActionResources gathers the URLs of actions whose commands those patterns match, so
 * results can tell the client which parent, child and action resources to refresh. AllRules reads
 * the rules for the current path, optionally narrowed to one rule or to those matching one action.
 * startDevTool launches an external program on a rule's code file.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Web;
using System.Text.RegularExpressions;
using System.IO;
using Newtonsoft.Json.Linq;
 
using PelneLia.Data;
using PelneLia.Models;
using PelneLia.Services.Rest;
using PelneLia;
 
namespace PelneLia.Rules {
    public class RulesBusinessRules : SharedBusinessRules
    {
        /// <summary>
        /// Action resource URLs collected during one request by EnumerateAffectedActionResouces.
        /// Being a set, an action reached by several steps is listed once. remove and rename return
        /// its contents in their results.
        /// </summary>
        private HashSet<string> _affectedActionResources = new HashSet<string>();

        [PelneLia.Data.Rule("copy")]
        public void copyImplementation(RulesModel target)
        {
            // copy and move share DropNodes; false keeps the source rules in place.
            DropNodes(target, false);
        }
        
        [PelneLia.Data.Rule("startDevTool")]
        public void startDevToolImplementation(RulesModel instance)
        {
            try
            {
                ProjectsModel project = ProjectsBusinessRules.FindProject();
                string codeFile = null;
                // GetRule returns the first rule AllRules yields for the current path. FileName is
                // filled only for a single requested Code rule whose code file exists.
                RulesModel rule = GetRule();
                if (rule != null && !String.IsNullOrEmpty(rule.FileName))
                {
                    // The stored relative name uses forward slashes, which are turned into
                    // backslashes before it is joined to the rules folder.
                    codeFile = System.IO.Path.Combine(project.GetRulesFolder(), rule.FileName.Replace("/", "\\"));
                }

                if (string.IsNullOrEmpty(codeFile) || !System.IO.File.Exists(codeFile))
                {
                    throw new Exception("The code file does not exists.");
                }

                Process process = new Process();

                process.StartInfo.FileName = System.IO.Path.Combine(ProjectsBusinessRules.BuilderLocation, "velsalia.exe");
                process.StartInfo.UseShellExecute = false;
                // Both paths are quoted so that paths containing spaces arrive as single
                // arguments.
                process.StartInfo.Arguments = String.Format("-Develop \"{0}\" -CodeFile \"{1}\"", project.GetFullPath(), codeFile);

                if (process.Start())
                {
                    RESTfulResult = new RESTfulOperationResult<bool>(true);
                }
                else
                {
                    RESTfulResult = new RESTfulOperationResult<string>("Failed to start visual studio.");
                }
                // Dispose releases this Process object only; the launched program keeps running.
                process.Dispose();
            }
            catch (Exception ex)
            {
                // Every failure, including a missing code file, becomes a RESTfulResourceException
                // that carries the original message.
                throw new RESTfulResourceException("appstudio", "Unable to start the development tool. " + ex.Message);
            }
        }

        [PelneLia.Data.Rule("remove")]
        public void removeImplementation(RulesModel instance)
        {
            // Each entry of data identifies a rule by _links.self.href. refreshParent collects the
            // self URLs of the rules that belong to the current controller.
            JArray data = ReadGenericDataParameter();
            FieldValue[] controllerIdentifier = Resource["Controllers"];
            HashSet<string> refreshParent = new HashSet<string>();

            ControllerNavigator nav = new ControllerNavigator("c:businessRules");
            nav.Run(
                delegate {
                    RemoveRule(nav, controllerIdentifier, data, refreshParent);
                }
            );

            // The same removal is applied to the cache controllers. refreshParent is a set, so
            // URLs added again by the second pass appear once.
            CacheControllersNavigator cacheNav = new CacheControllersNavigator("c:businessRules");
            cacheNav.Run(
                delegate {
                    RemoveRule(cacheNav, controllerIdentifier, data, refreshParent);
                }
            );

            EnumerateAffectedActionResouces(nav);

            RESTfulResult = new RESTfulOperationResult<bool, HashSet<string>, HashSet<string>>(true, refreshParent, _affectedActionResources);
        }

        protected void RemoveRule(DataNavigator nav, FieldValue[] controllerIdentifier, JArray data, HashSet<string> refreshParent)
        {
            foreach (JToken token in data)
            {
                string self = Convert.ToString(token.SelectToken("_links.self.href"));
                // The lazy groups split a link such as /api/controllers/Orders/rules/r105 into
                // Controller Orders and Rule r105.
                Match m = Regex.Match(self, @"/controllers/(?'Controller'.+?)/rules/(?'Rule'.+?)$");
                if (m.Success)
                {
                    string controllerName = m.Groups["Controller"].Value;
                    string ruleName = m.Groups["Rule"].Value;
                    // Links pointing at another controller are ignored during this pass.
                    if (controllerName.Equals(controllerIdentifier[0].Value))
                    {
                        refreshParent.Add(self);
                        // Affected actions are gathered while the rule still exists, because they
                        // are read from its command attributes. ChangeRuleIdentifier with a null
                        // new identifier then deletes the node.
                        if (nav.SelectAndMoveNext("c:rule[@id='{0}']", ruleName))
                        {
                            EnumerateAffectedActionResouces(nav);

                            ChangeRuleIdentifier(nav, ruleName, null);
                        }
                        nav.EndSelect();
                        // The delete transaction names the removed rule as its target.
                        nav.Transaction = new StudioTransaction() { Controller = true, Rule = true, Kind = LogTransactionKind.Delete };
                        nav.Transaction.Target["rule"] = ruleName;

                        // Removing the very rule the request addresses marks the resource as
                        // moved.
                        if (self == Resource.SelfUrl)
                        {
                            Resource.WasMoved = true;
                        }
                    }
                }
            }
        }
        
        [PelneLia.Data.Rule("Insert")]
        public void InsertImplementation(RulesModel rule)
        {
            PreventDefault();

            // The navigator starts at the controller (.) because CreateRule may first have to add
            // the businessRules element.
            ControllerNavigator nav = new ControllerNavigator(".");
            nav.Run(delegate { CreateRule(nav, rule); });
            CacheControllersNavigator cacheNav = new CacheControllersNavigator(".");
            cacheNav.Run(delegate { CreateRule(cacheNav, rule); });

            EmbedAffectedActionResources(nav);
        }

        protected void CreateRule(DataNavigator nav, RulesModel rule)
        {
            // If there are no rules create element
            {
                // Creates businessRules when it is absent, so the select below always has a parent
                // to append to.
                nav.EnsureElement("businessRules");
            }

            if (nav.SelectAndMoveNext("c:businessRules"))
            {
                string id = rule.Id;
                string xml = String.Format("<rule id=\"{0}\" xmlns=\"{1}\"/>", id, @"urn:schemas-velsalia-com:data-aquarium");
                // EnsureUniqueIdentifier may rewrite the id in both the xml and id, using
                // c:rule/@id to detect clashes with existing rules. The final id is copied back to
                // the model so the caller sees it.
                xml = nav.EnsureUniqueIdentifier(xml, ref id, "c:rule/@id", "r101");
                rule.Id = id;
                // A new rule without a phase gets Execute.
                if (rule.Phase == null)
                {
                    rule.Phase = "Execute";
                }

                nav.Append(xml);
                nav.Transaction = new StudioTransaction()
                {
                    Log = StudioLog.Controllers,
                    Kind = LogTransactionKind.Insert,
                    KindAttributeName = "type",
                    KindAttributeValue = "rule",
                    Controller = true
                };

                // c:rule[last()] is the element just appended, so the remaining modified fields
                // are written onto the new rule.
                if (nav.SelectAndMoveNext("c:rule[last()]"))
                {
                    PersistModifiedProperties(nav, rule);
                }
                nav.EndSelect();
            }
            nav.EndSelect();
        }
        
        [PelneLia.Data.Rule("Update")]
        public void UpdateImplementation(RulesModel rule)
        {
            PreventDefault();
            
            FieldValue[] ruleIdentifier = Resource["Rules"];
            // Targets only the rule whose id equals the Rules identifier in the path.
            ControllerNavigator nav = new ControllerNavigator(@"c:businessRules/c:rule", ruleIdentifier, @"[@id='{0}']");
            nav.Transaction = new StudioTransaction()
            {
                Log = StudioLog.Controllers,
                Kind = LogTransactionKind.Update,
                Controller = true,
                Rule = true
            };

            nav.Run(
                delegate {
                    PersistModifiedProperties(nav, rule);
                }
            );

            CacheControllersNavigator cacheNav = new CacheControllersNavigator(@"c:businessRules/c:rule", ruleIdentifier, @"[@id='{0}']");
            cacheNav.Run(
                delegate {
                    PersistModifiedProperties(cacheNav, rule);
                }
            );
            EmbedAffectedActionResources(nav);
        }

        /// <summary>
        /// Writes only the fields flagged Modified, so an update leaves all other attributes
        /// unchanged. When the command name or argument changes, EnumerateAffectedActionResouces
        /// runs before the change, collecting actions matched by the old patterns, and again at the
        /// end for the new ones. Both sets therefore end up in _affectedActionResources.
        /// </summary>
        protected void PersistModifiedProperties(DataNavigator nav, RulesModel rule)
        {
            if (rule[RulesDataField.Id].Modified)
            {
                nav.SetAttribute("id", rule.Id, "RuleId");
            }

            if (rule[RulesDataField.Type].Modified)
            {
                nav.SetAttribute("type", rule.Type, "Type");
            }

            if (rule[RulesDataField.Script].Modified)
            {
                // The script is written as the content of the rule element itself.
                nav.SetElement(".", rule.Script, true, "Script");
            }

            bool modified = false;
            if (rule[RulesDataField.CommandName].Modified)
            {
                EnumerateAffectedActionResouces(nav);
                if (String.IsNullOrEmpty(rule.CommandName))
                    rule.CommandName = "Custom";
                nav.SetAttribute("commandName", rule.CommandName, "CommandName");
                modified = true;
            }

            if (rule[RulesDataField.CommandArgument].Modified)
            {
                // The modified flag keeps the old matches from being collected a second time when
                // both the name and the argument change.
                if (!modified)
                {
                    EnumerateAffectedActionResouces(nav);
                }
                nav.SetAttribute("commandArgument", rule.CommandArgument, "CommandArgument");
                modified = true;
            }

            if (rule[RulesDataField.Phase].Modified)
            {
                if (string.IsNullOrEmpty(rule.Phase))
                    rule.Phase = "Execute";
                nav.SetAttribute("phase", rule.Phase, "Phase");
            }

            if (modified)
            {
                EnumerateAffectedActionResouces(nav);
            }
        }

        /// <summary>
        /// Collects the actions of the rule's controller whose command name and argument the rule
        /// at nav's position matches, and adds their resource URLs.
        /// </summary>
        protected void EnumerateAffectedActionResouces(DataNavigator nav)
        {
            // prepare patterns to identify related action resources
            string selfUrl = RESTfulResource.Current.Location;
            // The base URL is the current location cut after the controller segment. For
            // /api/controllers/Orders/rules/r1, the match /controllers/Orders/ starts at 4 and is
            // 20 long, so Substring(0, 23) gives /api/controllers/Orders.
            Match m = Regex.Match(selfUrl, @"/controllers/.+?/");
            string baseUrl = selfUrl.Substring(0, m.Index + m.Length - 1);

            List<string> actions = new List<string>();
            nav.Select(@"/c:dataController/c:actions/c:actionGroup");
            while (nav.MoveNext())
            {
                string actionGroupId = nav.GetAttribute("id");
                nav.Select(@"c:action");
                while (nav.MoveNext())
                {
                    // Each action is packed as group/id/commandName/commandArgument. All
                    // attributes are read before EndSelect returns nav to the rule, which the
                    // IsMatch calls below inspect.
                    actions.Add(string.Format("{0}/{1}/{2}/{3}", actionGroupId, nav.GetAttribute("id"), nav.GetAttribute("commandName"), nav.GetAttribute("commandArgument")));
                }
                nav.EndSelect();
            }
            nav.EndSelect();

            foreach (string x in actions)
            {
                string[] pair = x.Split('/');
                if (IsMatch(nav, pair[2], pair[3]))
                {
                    // For example, group ag1 and action a1 give
                    // /api/controllers/Orders/action-groups/ag1/actions/a1.
                    _affectedActionResources.Add(string.Format("{0}/action-groups/{1}/actions/{2}", baseUrl, pair[0], pair[1]));
                }
            }
        }

        protected void EmbedAffectedActionResources(DataNavigator nav)
        {
            if (_affectedActionResources.Count > 0)
            {
                JObject meta = RESTfulResourceConfiguration.CreateMeta("Affected `action` resources are stale and need to be refreshed.");
                JObject result = new JObject();
                meta["result"] = result;
                result["refreshChildren"] = new JArray(_affectedActionResources.ToArray());
            }
        }

        [PelneLia.Data.Rule("Delete")]
        public void DeleteImplementation(RulesModel instance)
        {
            PreventDefault();
            // Delete runs through removeImplementation after UseSelfAsGenericDataParameter
            // prepares the data parameter that method reads.
            UseSelfAsGenericDataParameter();
            this.removeImplementation(instance);
        }
        
        [PelneLia.Data.Rule("move")]
        public void moveImplementation(RulesModel target)
        {
            DropNodes(target, true);
        }

        /// <summary>
        /// Drops the rules listed in the request data onto the current target. Without a Rules
        /// identifier the target is the businessRules element and the rules are appended; with one,
        /// the target is that rule and moved rules are inserted before it. The result reports the
        /// parents and children to refresh and the identifiers to select.
        /// </summary>
        public void DropNodes(RulesModel target, bool move)
        {
            JArray data = ReadGenericDataParameter();
            FieldValue[] controllerIdentifier = Resource["Controllers"];
            FieldValue[] ruleIdentifier = Resource["Rules"];
            HashSet<string> selectIdentifiers = new HashSet<string>();
            HashSet<string> refreshParent = new HashSet<string>();
            HashSet<string> refreshChildren = new HashSet<string>();
            // The source path depends on whether the drop target is the rule list or a single
            // rule.
            string sourcePath = ruleIdentifier == null ? "c:businessRules" : "c:businessRules/c:rule";

            ControllerNavigator nav = new ControllerNavigator(sourcePath, ruleIdentifier, "[@id='{0}']");
            nav.RequiredNodes = "businessRules";
            nav.Run(
                delegate
                {
                    DropNodes(nav, move, controllerIdentifier, ruleIdentifier, data, selectIdentifiers, refreshParent, refreshChildren);
                }
            );

            CacheControllersNavigator cacheNav = new CacheControllersNavigator(sourcePath, ruleIdentifier, "[@id='{0}']");
            cacheNav.RequiredNodes = "businessRules";

            cacheNav.Run(
                delegate
                {
                    DropNodes(cacheNav, move, controllerIdentifier, ruleIdentifier, data, selectIdentifiers, refreshParent, refreshChildren);
                }
            );

            RESTfulResult = new RESTfulOperationResult<bool, HashSet<string>, HashSet<string>, HashSet<string>>(true, refreshParent, refreshChildren, selectIdentifiers);
        }

        public void DropNodes(ControllerNavigator nav, bool move, FieldValue[] controllerIdentifier, FieldValue[] ruleIdentifier, JArray data, HashSet<string> selectIdentifiers, HashSet<string> refreshParent, HashSet<string> refreshChildren)
        {
            foreach (JToken token in data)
            {
                string self = Convert.ToString(token.SelectToken("_links.self.href"));
                Match m = Regex.Match(self, @"/controllers/(?'Controller'.+?)/rules/(?'Rule'.+?)$");
                if (m.Success)
                {
                    string controllerName = m.Groups["Controller"].Value;
                    string ruleName = m.Groups["Rule"].Value;
                    bool sameController = controllerName.Equals(controllerIdentifier[0].Value);
                    // onItself is true when a rule is dropped onto itself within the same
                    // controller.
                    bool onItself = sameController && ruleIdentifier != null && ruleName.Equals(ruleIdentifier[0].Value);
                    string xml = null;

                    ControllerNavigator nav1 = nav;
                    if (!sameController)
                    {
                        // we will need another navigator to move to another controller
                        nav1 = nav.NewNavigator(controllerName);
                        nav1.MoveNext(); // to accommodate cache controller navigators because c:businessRule/rule is a sibling to c:dataController
                    }
                    // ancestor-or-self lets this path resolve from either kind of navigator
                    // position, finding the source rule by id.
                    nav1.Select("ancestor-or-self::c:dataController/c:businessRules/c:rule[@id='{0}']", ruleName);
                    if (nav1.MoveNext())
                    {
                        // OuterXml captures the whole rule element, script included, before any
                        // delete.
                        xml = nav1.OuterXml;
                        if (move)
                        {
                            if (sameController && !onItself)
                            {
                                // remove the source element if it is in the current file
                                // deleting from another file will be handled by another source controller
                                nav1.Delete();
                            }
                        }
                    }
                    nav1.EndSelect();

                    if (!String.IsNullOrEmpty(xml))
                    {
                        // On the rule list, a copy gets a unique id because the source still uses
                        // the old one. A move keeps its name, and the list's children are
                        // refreshed.
                        if (ruleIdentifier == null)
                        {
                            refreshChildren.Add(Resource.SelfUrl);
                            string id = ruleName;
                            if (!move)
                            {
                                xml = nav.EnsureUniqueIdentifier(xml, ref id, "c:rule/@id", "r101");
                            }
                            selectIdentifiers.Add(id);
                            nav.Transaction = new StudioTransaction()
                            {
                                Kind = move ? LogTransactionKind.Move : LogTransactionKind.Copy,
                                Controller = true
                            };
                            nav.Append(
                                xml,
                                new StudioLogValue() { Name = "controller", Value = controllerName },
                                new StudioLogValue() { Name = "rule", Value = ruleName }
                            );
                        }
                        else if (move && !ruleName.Equals(ruleIdentifier[0].Value))
                        {
                            nav.Transaction = new StudioTransaction()
                            {
                                Kind = LogTransactionKind.Before,
                                Controller = true, 
                                Rule = true
                            };
                            nav.InsertBefore(
                                xml,
                                new StudioLogValue() { Name = "controller", Value = controllerName },
                                new StudioLogValue() { Name = "rule", Value = ruleName }
                            );
                            refreshParent.Add(self);
                            selectIdentifiers.Add(ruleName);
                        }
                    }
                }
            }
        }

        [PelneLia.Data.Rule("GetData")]
        public void GetDataImplementation(RulesModel instance)
        {
            ResultSetArray = AllRules();
        }
		
		/// <summary>
		/// Returns null when the path matches no rule.
		/// </summary>
		public static RulesModel GetRule()
        {
            List<RulesModel> rules = AllRules();
            if (rules.Count == 0)
            {
                return null;
            }
            return rules[0];
        }

        public static List<RulesModel> AllRules()
        {
            ProjectsModel project = ProjectsBusinessRules.FindProject();

            string configuration = project.ReadConfigFieldValue();
            string scriptLanguage = null;
            if (!String.IsNullOrEmpty(configuration))
            {
                // The first providerName element in the project configuration becomes the script
                // language of Sql rules.
                Match m = Regex.Match(configuration, @"<providerName>(.+?)</providerName>");
                if (m.Success)
                {
                    scriptLanguage = m.Groups[1].Value;
                }
            }

            List<RulesModel> rules = new List<RulesModel>();
            FieldValue[] ruleIdentifier = RESTfulResource.Current.LookupNavigationIdentifier("Rules");
            ControllerNavigator nav = new ControllerNavigator("c:businessRules/c:rule", ruleIdentifier, "[@id='{0}']");

            try
            {
                // tweak the resource locator to filter rules specific to the action in the resource URI
                string commandName = null;
                string commandArgument = null;
                FieldValue[] actionGroupIdentifier = RESTfulResource.Current.LookupNavigationIdentifier("ActionGroups");
                FieldValue[] actionIdentifier = RESTfulResource.Current.LookupNavigationIdentifier("Actions");

                // When the path runs through an action group and an action, that action's command
                // name and argument are read so only rules matching it are listed. If the action
                // is not found, both stay null and no rule matches.
                if (actionGroupIdentifier != null && actionIdentifier != null)
                {
                    // we should only match action-specific rules filtered by the client application URL (not in a cache controller)
                    if (nav.SelectAndMoveNext("/c:dataController/c:actions/c:actionGroup[@id='{0}']/c:action[@id='{1}']", actionGroupIdentifier[0].Value, actionIdentifier[0].Value))
                    {
                        commandName = nav.GetAttribute("commandName");
                        commandArgument = nav.GetAttribute("commandArgument");
                    }
                    nav.EndSelect();
                }

                while (nav.MoveNext())
                {
                    bool isAction = IsMatch(nav, commandName, commandArgument);
                    // Without an action in the path, every rule is listed. With one, only rules
                    // IsMatch accepts are listed, which excludes rules with no commandName
                    // pattern.
                    if (isAction || actionIdentifier == null)
                    {
                        RulesModel rule = new RulesModel()
                        {
                            Id = nav.GetAttribute("id"),
                            Type = nav.GetAttribute("type"),
                            CommandName = nav.GetAttribute("commandName"),
                            CommandArgument = nav.GetAttribute("commandArgument"),
                            Phase = nav.GetAttribute("phase")
                        };
                        // Sql rules take the provider name when a configuration exists, and Code
                        // rules take the project language. Any other rule, including a Sql rule
                        // without configuration, reports its type as the language.
                        if (rule.Type == "Sql" && !String.IsNullOrEmpty(configuration))
                        {
                            rule.ScriptLanguage = scriptLanguage;
                        }
                        else if (rule.Type == "Code")
                        {
                            rule.ScriptLanguage = project.Language;
                        }
                        else
                        {
                            rule.ScriptLanguage = rule.Type;
                        }

                        // Script text and the code file name are loaded only when a single rule is
                        // requested; listings leave them empty.
                        if (ruleIdentifier != null)
                        {
                            rule.Script = nav.Iterator.Current.Value;

                            if (rule.Type == "Code")
                            {
                                ProjectsModel currentProject = ProjectsBusinessRules.FindProject();
                                string rulesFolder = currentProject.GetRulesFolder();
                                // For example, controller Orders, rule r101 and CodeFileExtension
                                // ".cs" give Orders/Orders.r101.cs, relative to the rules folder.
                                string fileName = string.Format(@"{0}/{0}.{1}{2}", nav.ControllerName, rule.Id, currentProject.CodeFileExtension);
                                string fullPath = System.IO.Path.Combine(rulesFolder, fileName);
                                try
                                {
                                    if (System.IO.File.Exists(fullPath))
                                    {
                                        rule.FileName = fileName;
                                    }
                                }
                                catch (Exception) { }
                            }
                        }
                        rules.Add(rule);
                    }
                }
            }
            catch (Exception)
            {
            }

            // The 404 applies only when a rule was requested by identifier.
            if (rules.Count == 0 && ruleIdentifier != null)
                RESTfulResource.ThrowError(404, "invalid_path", "The '{0}' rule does not exist in the '{1}' controller.", ruleIdentifier[0].Value, nav.ControllerName);
            return rules;
        }

        /// <summary>
        /// The rule at nav holds patterns: its commandName attribute is a case-insensitive regex
        /// tested against the given command name. If the rule's argument pattern or the given
        /// argument is empty, the name match alone decides; otherwise the argument pattern must
        /// also match. Matching is unanchored, so Insert also matches InsertRow. An empty command
        /// name, an empty name pattern or an invalid regex (its exception is swallowed) all give
        /// false.
        /// </summary>
        public static bool IsMatch(DataNavigator nav, string commandName, string commandArugment)
        {
            bool isAction = false;
            string commandNameMatch = nav.GetAttribute("commandName");
            string commandArgumentMatch = nav.GetAttribute("commandArgument");

            if (!string.IsNullOrEmpty(commandName))
            {
                try
                {
                    if (!string.IsNullOrEmpty(commandNameMatch))
                    {
                        Regex re = new Regex(commandNameMatch, RegexOptions.IgnoreCase);
                        if (re.IsMatch(commandName))
                        {
                            if (string.IsNullOrEmpty(commandArgumentMatch) || string.IsNullOrEmpty(commandArugment))
                            {
                                isAction = true;
                            }
                            else if (!string.IsNullOrEmpty(commandNameMatch))
                            {
                                re = new Regex(commandArgumentMatch, RegexOptions.IgnoreCase);
                                if (re.IsMatch(commandArugment))
                                {
                                    isAction = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return isAction;
        }
        
        [PelneLia.Data.Rule("rename")]
        public void renameImplementation(RulesModel instance)
        {
            string newIdentifier = ReadNewIdentifier();
            FieldValue[] ruleIdentifier = Resource["Rules"];

            // keep the old name in case of move
            string oldIdentifier = (string)ruleIdentifier[0].Value;

            // The rule's own URL is always refreshed after a rename.
            HashSet<string> refreshParent = new HashSet<string>() { Resource.SelfUrl };

            string xpath = @"c:businessRules/c:rule";

            ControllerNavigator nav = new ControllerNavigator(xpath, ruleIdentifier, "[@id='{0}']");
            nav.Run(
                delegate
                {
                    string self = Resource.SelfUrl;
                    // When the rule is addressed under an action, its controller-level URL is
                    // refreshed too. For example,
                    // /api/controllers/Orders/action-groups/ag1/actions/a1/rules/r1 adds
                    // /api/controllers/Orders/rules/r1. Otherwise the actions its patterns match
                    // are collected.
                    Match m = Regex.Match(self, @"/action-groups/");
                    if (m.Success)
                    {
                        refreshParent.Add(self.Substring(0, m.Index) + "/rules/" + Convert.ToString(ruleIdentifier[0].Value));
                    }
                    else
                    {
                        EnumerateAffectedActionResouces(nav);
                    }

                    nav.Transaction = new StudioTransaction()
                    {
                        Log = StudioLog.Controllers,
                        Kind = LogTransactionKind.Rename,
                        Controller = true,
                        Rule = true,
                        KindValue = newIdentifier
                    };

                    ChangeRuleIdentifier(nav, oldIdentifier, newIdentifier);
                }
            );

            CacheControllersNavigator cacheNav = new CacheControllersNavigator(xpath, ruleIdentifier, "[@id='{0}']");
            cacheNav.Run(
                delegate
                {
                    ChangeRuleIdentifier(cacheNav, oldIdentifier, newIdentifier);
                }
            );

            RenameResource(newIdentifier);

            // The result carries the refresh URLs, the affected action URLs and the new
            // identifier.
            RESTfulResult = new RESTfulOperationResult<bool, HashSet<string>, string[], string[]>(true, refreshParent, _affectedActionResources.ToArray(), new string[] { newIdentifier });
        }

        /// <summary>
        /// An empty or null new identifier deletes the rule node instead of renaming it; RemoveRule
        /// relies on this by passing null.
        /// </summary>
        public void ChangeRuleIdentifier(DataNavigator nav, string oldIdentifier, string newIdentifier)
        {
            if (String.IsNullOrEmpty(newIdentifier))
            {
                nav.Delete();
                return;
            }
            nav.SetAttribute("id", newIdentifier);
        }
    }
}

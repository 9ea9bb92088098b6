/*
 * Implements the actions of one action group inside a controller's XML description: listing,
 * moving, copying, removing, renaming and updating them. Every changing rule reads the controller,
 * action group and action identifiers from Resource and builds an XPath to that group's actions.
 * It then runs the same helper twice: first through a ControllerNavigator on the source document,
 * then through a CacheControllersNavigator on the cached copy. Items to move, copy or remove
 * arrive as a JSON array, and their _links.self.href URLs are split by a regex into controller,
 * group and action ids. Outcomes go back through RESTfulResult as URLs to refresh and identifiers
 * to select.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Text;
using System;
using PelneLia.Data;
using PelneLia.Models;
using PelneLia.Services.Rest;
using System.Text.RegularExpressions;
using System.Linq;

namespace PelneLia.Rules
{
  public class ActionsBusinessRules : SharedBusinessRules
  {
    /// <summary>
    /// Moving and copying share DropNodes; only the move flag differs, and the copy rule passes
    /// false.
    /// </summary>
    [Rule("move")]
    public void moveImplementation(ActionsModel instance)
    {
      DropNodes(instance, true);
    }

    /// <summary>
    /// The resource's own action is the drop target, and every dropped action is inserted before
    /// it. Both navigator runs fill the same three sets, so an identifier or URL added twice
    /// appears once.
    /// </summary>
    public void DropNodes(ActionsModel target, bool move)
    {
      // Each element of the array is expected to carry a _links.self.href URL naming the dropped
      // action.
      JArray data = ReadGenericDataParameter();

      FieldValue[] controllerIdentifier = Resource["Controllers"];
      FieldValue[] actionGroupIdentifier = Resource["ActionGroups"];
      FieldValue[] identifier = Resource["Actions"];

      HashSet<string> selectIdentifiers = new HashSet<string>();
      HashSet<string> refreshParent = new HashSet<string>();
      HashSet<string> refreshChildren = new HashSet<string>();

      // The group id goes through XPathLiteral, so an id holding quotes still yields a valid XPath
      // string literal.
      string actionGroupXPath = string.Format("c:actions/c:actionGroup[@id={0}]/c:action", XPathLiteral(actionGroupIdentifier[0].Value));

      // modify the objectModel

      ControllerNavigator nav = new ControllerNavigator(actionGroupXPath, identifier, "[@id='{0}']");

      // The delegate captures nav, so the helper works relative to the node that nav is positioned
      // on, the target action.
      nav.Run(delegate {
        DropNodes(nav, move, controllerIdentifier, actionGroupIdentifier, data, selectIdentifiers, refreshParent, refreshChildren);
      });

      // Modifying the cache objectModel is easy: just let it mirror the source objectModel.

      CacheControllersNavigator cacheNav = new CacheControllersNavigator(actionGroupXPath, identifier, "[@id='{0}']");

      cacheNav.Run(delegate {
        DropNodes(cacheNav, move, controllerIdentifier, actionGroupIdentifier, data, selectIdentifiers, refreshParent, refreshChildren);
      });
      // refresh lists the URLs of the dropped actions, and selectIdentifiers lists the ids they
      // received after insertion.
      RESTfulResult = new { success = true, refresh = refreshParent, select = refreshChildren, selectIdentifiers};
    }

    /// <summary>
    /// Handles one navigator's pass over the dropped items. For each item it selects the source
    /// action, keeps its outer XML, deletes it when moving, and pastes the XML before the target
    /// action.
    /// </summary>
    public void DropNodes(ControllerNavigator nav, bool move, FieldValue[] controllerIdentifier, FieldValue[] actionGroupIdentifier, JArray data, HashSet<string> selectIdentifiers, HashSet<string> refreshParent, HashSet<string> refreshChildren)
    {
      foreach (var item in data)
      {
        string dataUrl = Convert.ToString(item.SelectToken("_links.self.href"));
        // Example: "/controllers/Orders/action-groups/ag1/actions/a3" gives Controller "Orders",
        // ActionGroup "ag1" and Action "a3". The lazy groups stop at the first following literal
        // segment, and the $ anchor gives Action the rest of the URL.
        Match match = Regex.Match(dataUrl, "/controllers/(?'Controller'.+?)/action-groups/(?'ActionGroup'.+?)/actions/(?'Action'.+?)$");
        if (match.Success)
        {
          string dataController = match.Groups["Controller"].Value;
          string dataActionGroup = match.Groups["ActionGroup"].Value;
          string dataAction = match.Groups["Action"].Value;
          bool sameActionGroup = dataActionGroup.Equals(actionGroupIdentifier[0].Value);
          // The navigator is still on the target action here, so its id attribute is the drop
          // target's id.
          bool onItself = sameActionGroup && dataAction.Equals(nav.GetAttribute("id"));
          // Items from another controller are ignored. Moving an action onto itself is skipped,
          // but copying it onto itself is allowed and inserts a duplicate before it.
          if (dataController.Equals(controllerIdentifier[0].Value) && !(move && onItself))
          {
            string xml = string.Empty;
            // The ancestor axis climbs from the target to the enclosing dataController, so the
            // source action may be in any group of the same controller.
            nav.Select("ancestor::c:dataController/c:actions/c:actionGroup[@id={0}]/c:action[@id={1}]", XPathLiteral(dataActionGroup), XPathLiteral(dataAction));
            if (nav.MoveNext())
            {
              // When the source action is not found, xml stays empty and nothing is pasted for
              // that item.
              xml = nav.OuterXml;
              if (move)
              {
                // remove it from its place
                nav.Delete();
              }
            }
            // The selection is ended before pasting, so the following insert is made relative to
            // the target action again.
            nav.EndSelect();

            // paste it in its new place
            if (!string.IsNullOrEmpty(xml))
            {
              // A copy, or an action from another group, gets an id that no action of the target
              // group has.
              string newAction = dataAction;
              // newAction is passed by reference and comes back holding the id actually written
              // into the pasted XML.
              xml = nav.EnsureUniqueIdentifier(xml, ref newAction, "../c:action/@id", "a1");
              var logvalues = new StudioLogValue[]{
                new StudioLogValue { Name="controller", Value=dataController},
                new StudioLogValue { Name="actionGroup", Value=dataActionGroup},
                new StudioLogValue { Name="action", Value=dataAction},
              };
              nav.Transaction = new StudioTransaction
              {
                Kind = move ? LogTransactionKind.Before : LogTransactionKind.CopyBefore,
                Controller = true,
                ActionGroup = true,
                Action = true
              };
              // The transaction is set just before the insert so the log records a Before
              // (CopyBefore) entry naming the controller, group and action.
              nav.InsertBefore(xml, logvalues);
              // The id after the uniqueness check is recorded for selection, while the refresh
              // list gets the dropped item's original URL.
              selectIdentifiers.Add(newAction);
              refreshParent.Add(dataUrl);
            }
          }
        }
      }
    }

    /// <summary>
    /// PreventDefault cancels the automatic insert, so the Insert command does nothing for actions.
    /// </summary>
    [Rule("Insert")]
    public void InsertImplementation(ActionsModel instance)
    {
      PreventDefault();
    }

    /// <summary>
    /// The navigator is positioned on the action group rather than on an action, because
    /// RemoveAction selects each child action by id relative to the group.
    /// </summary>
    [Rule("remove")]
    public void removeImplementation(ActionsModel instance)
    {
      JArray data = ReadGenericDataParameter();

      FieldValue[] controllerIdentifier = Resource["Controllers"];
      FieldValue[] actionGroupIdentifier = Resource["ActionGroups"];

      HashSet<string> refreshParent = new HashSet<string>();

      string actionGroupXPath = string.Format("c:actions/c:actionGroup[@id={0}]", XPathLiteral(actionGroupIdentifier[0].Value));

      // modify the objectModel

      ControllerNavigator nav = new ControllerNavigator(actionGroupXPath);

      nav.Run(delegate {
        RemoveAction(nav, controllerIdentifier, actionGroupIdentifier, data, refreshParent);
      });

      // Modifying the cache objectModel is easy: just let it mirror the source objectModel.

      CacheControllersNavigator cacheNav = new CacheControllersNavigator(actionGroupXPath);

      cacheNav.Run(delegate {
        RemoveAction(cacheNav, controllerIdentifier, actionGroupIdentifier, data, refreshParent);
      });
      RESTfulResult = new { success = true, refresh = refreshParent };
    }

    /// <summary>
    /// Removes the listed actions that belong to this controller and this group; items pointing
    /// elsewhere are skipped. A new Delete transaction is set per item before the node is deleted.
    /// </summary>
    protected void RemoveAction(DataNavigator nav, FieldValue[] controllerIdentifier, FieldValue[] actionGroupIdentifier, JArray data, HashSet<string> refreshParent)
    {
      foreach (var item in data)
      {
        string dataUrl = Convert.ToString(item.SelectToken("_links.self.href"));
        Match match = Regex.Match(dataUrl, "/controllers/(?'Controller'.+?)/action-groups/(?'ActionGroup'.+?)/actions/(?'Action'.+?)$");
        if (match.Success)
        {
          string dataController = match.Groups["Controller"].Value;
          string dataActionGroup = match.Groups["ActionGroup"].Value;
          string dataAction = match.Groups["Action"].Value;
          if (dataController.Equals(controllerIdentifier[0].Value) && dataActionGroup.Equals(actionGroupIdentifier[0].Value))
          {
            refreshParent.Add(dataUrl);
            nav.Transaction = new StudioTransaction
            {
              Controller = true,
              ActionGroup = true,
              Action = true,
              Kind = LogTransactionKind.Delete
            };
            // Records which action the Delete entry concerns, since the navigator is positioned on
            // the group and not on that action.
            nav.Transaction.Target["action"] = dataAction;
            if (nav.SelectAndMoveNext("c:action[@id={0}]", XPathLiteral(dataAction)))
            {
              nav.Delete();
            }
            // The selection is ended whether or not the action was found, so the next item starts
            // from the group again.
            nav.EndSelect();
            // Deleting the resource the request itself addresses marks that resource as moved.
            if (dataUrl == Resource.SelfUrl)
            {
              Resource.WasMoved = true;
            }
          }
        }
      }
    }


    [Rule("GetData")]
    public void GetDataImplementation(ActionsModel instance)
    {
      ResultSetArray = AllActions();
    }

    /// <summary>
    /// Builds the ActionsModel list for the current group. identifier is null when the request
    /// names no single action; in that case the detail attributes are not read and no 404 is
    /// raised.
    /// </summary>
    public static List<ActionsModel> AllActions()
    {
      var results = new List<ActionsModel>();

      FieldValue[] actionGroupIdentifier = RESTfulResource.Current.LookupNavigationIdentifier("ActionGroups");
      FieldValue[] identifier = RESTfulResource.Current.LookupNavigationIdentifier("Actions");

      string xpath = string.Format("c:actions/c:actionGroup[@id={0}]/c:action", XPathLiteral(actionGroupIdentifier[0].Value));

      ControllerNavigator nav = new ControllerNavigator(xpath, identifier, "[@id='{0}']");

      // Any exception stops the enumeration silently, and the method returns the actions collected
      // up to that point.
      try
      {
        while (nav.MoveNext())
        {
          ActionsModel item = new ActionsModel
          {
            Id = nav.GetAttribute("id"),
            HeaderText = nav.GetAttribute("headerText"),
            CommandName = nav.GetAttribute("commandName"),
            CommandArgument = nav.GetAttribute("commandArgument"),
            WhenLastCommandName = nav.GetAttribute("whenLastCommandName"),
            WhenLastCommandArgument = nav.GetAttribute("whenLastCommandArgument"),
            HasRules = false
          };

          item.Roles = nav.GetAttribute("roles");
          ParseConfirmation(nav, item);

          if (identifier != null)
          {
            item.Description = nav.GetAttribute("description");
            item.CssClass = nav.GetAttribute("cssClass");
            // A missing attribute counts as true; only the literal "false" turns validation off.
            item.CausesValidation = (nav.GetAttribute("causesValidation") != "false");
            item.Key = nav.GetAttribute("key");
            item.Notify = nav.GetAttribute("notify");
            item.Data = nav.GetElement("c:data");
            item.WhenView = nav.GetAttribute("whenView");
            // Only the literal "true" counts as selected; a missing attribute reads as false.
            item.WhenKeySelected = (nav.GetAttribute("whenKeySelected") == "true");
            item.WhenTag = nav.GetAttribute("whenTag");
            item.WhenHRef = nav.GetAttribute("whenHRef");
            item.WhenClientScript = nav.GetAttribute("whenClientScript");
          }

          // Switches temporarily to the controller's business rules. EndSelect below returns to
          // the action before the outer loop advances.
          nav.Select("/c:dataController/c:businessRules/c:rule");
          while (nav.MoveNext())
          {
            // One matching rule is enough, so the scan stops at the first match.
            if (RulesBusinessRules.IsMatch(nav, item.CommandName, item.CommandArgument))
            {
              item.HasRules = true;
              break;
            }
          }
          nav.EndSelect();

          results.Add(item);
        }
      }
      catch (Exception)
      {
      }

      // A 404 is raised only when a specific action was requested and none was found.
      if ((results.Count == 0) && (identifier != null))
      {
        RESTfulResource.ThrowError(404, "invalid_path", "The '{0}/{1}' action  does not exist in the '{2}' controller.", actionGroupIdentifier[0].Value, identifier[0].Value, nav.ControllerName);
      }
      return results;
    }

    /// <summary>
    /// Splits the confirmation attribute into named parts when it is written as "_name=value"
    /// entries, and otherwise keeps it whole as plain text.
    /// </summary>
    public static void ParseConfirmation(DataNavigator nav, ActionsModel a)
    {
      string confirmation = nav.GetAttribute("confirmation"); 
      if (!string.IsNullOrEmpty(confirmation))
      {
        // Example: "_controller=Customers\n_view=grid1" sets ConfirmController to "Customers" and
        // ConfirmView to "grid1". Entries end at a line break, a semicolon or the end of the text.
        Match match = Regex.Match(confirmation, @"(_(?<Name>\w+))\s*=\s*(?<Value>.+?)(\s*\r|;|\n|$)");
        if (match.Success)
        {
          while (match.Success)
          {
            string value = match.Groups["Value"].Value;
            // Names outside this switch are matched but ignored. In the structured case,
            // Confirmation itself is left unset.
            switch (match.Groups["Name"].Value)
            {
              case "survey": a.ConfirmSurvey = value; break;
              case "controller": a.ConfirmController = value; break;
              case "view": a.ConfirmView = value; break;
              case "commandName": a.ConfirmCommand = value; break;
              case "commandArgument": a.ConfirmArgument = value; break;
              case "title": a.ConfirmTitle = value; break;
            }
            match = match.NextMatch();
          }
        }
        else
        {
          a.Confirmation = confirmation;
        }
      }
    }

    /// <summary>
    /// Renames the current action to the identifier read from the request. Only the source
    /// navigator records a Rename transaction; the cache navigator applies the same change without
    /// one.
    /// </summary>
    [Rule("rename")]
    public void renameImplementation(ActionsModel instance)
    {
      string newIdentifier = ReadNewIdentifier();

      FieldValue[] controllerIdentifier = Resource["Controllers"];
      FieldValue[] actionGroupIdentifier = Resource["ActionGroups"];
      FieldValue[] identifier = Resource["Actions"];

      string oldIdentifier = (string)actionGroupIdentifier[0].Value;

      HashSet<string> refreshParent = new HashSet<string>();
      refreshParent.Add(Resource.SelfUrl);

      string actionGroupXPath = string.Format("c:actions/c:actionGroup[@id={0}]/c:action", XPathLiteral(actionGroupIdentifier[0].Value));

      ControllerNavigator nav = new ControllerNavigator(actionGroupXPath, identifier, "[@id='{0}']");

      nav.Run(delegate {
        nav.Transaction = new StudioTransaction
        {
          Log = StudioLog.Controllers,
          Kind = LogTransactionKind.Rename,
          Controller = true,
          ActionGroup = true,
          Action = true,
          KindValue = newIdentifier
        };
        ChangeActionIdentifier(nav, oldIdentifier, newIdentifier);
      });

      CacheControllersNavigator cacheNav = new CacheControllersNavigator(actionGroupXPath, identifier, "[@id='{0}']");

      cacheNav.Run(delegate {
        ChangeActionIdentifier(cacheNav, oldIdentifier, newIdentifier);
      });


      // The resource itself is renamed after both documents change, and the new identifier is
      // returned in output.
      RenameResource(newIdentifier);
      
      RESTfulResult = new { success = true, refresh = refreshParent, output = new string[] { newIdentifier } };
    }

    /// <summary>
    /// A null or empty new identifier deletes the action node instead of renaming it.
    /// </summary>
    public void ChangeActionIdentifier(DataNavigator nav, string oldIdentifier, string newIdentifier)
    {
      if (string.IsNullOrEmpty(newIdentifier))
      {
        nav.Delete();
        return;
      }

      nav.SetAttribute("id", newIdentifier);
    }

    /// <summary>
    /// Quotes a value as an XPath string literal. For example, abc becomes 'abc', and it's becomes
    /// "it's". a'b"c, which holds both quote kinds, becomes concat('a',"'",'b"c').
    /// </summary>
    private static string XPathLiteral(object value)
    {
      string s = Convert.ToString(value);
      if (!s.Contains("'"))
        return "'" + s + "'";
      if (!s.Contains("\""))
        return "\"" + s + "\"";
      return "concat('" + s.Replace("'", "',\"'\",'") + "')";
    }

    /// <summary>
    /// Writes back only the fields flagged as modified. The source run logs an Update transaction,
    /// and the cache run mirrors it without one.
    /// </summary>
    [Rule("Update")]
    public void UpdateImplementation(ActionsModel action)
    {
      // Cancel the automatic procedures.
      PreventDefault();

      FieldValue[] actionGroupIdentifier = Resource["ActionGroups"];
      FieldValue[] identifier = Resource["Actions"];

      string actionGroupXPath = string.Format("c:actions/c:actionGroup[@id={0}]/c:action", XPathLiteral(actionGroupIdentifier[0].Value));

      // modify the actionModel

      ControllerNavigator nav = new ControllerNavigator(actionGroupXPath, identifier, "[@id='{0}']")
      {
        Transaction = new StudioTransaction
        {
          Log = StudioLog.Controllers,
          Kind = LogTransactionKind.Update,
          Controller = true,
          ActionGroup = true,
          Action = true
        }
      };

      nav.Run(delegate {
        PersistModifiedProperties(nav, action);
      });

      // Modifying the cache actionModel is easy: just let it mirror the source actionModel.

      CacheControllersNavigator cacheNav = new CacheControllersNavigator(actionGroupXPath, identifier, "[@id='{0}']");

      cacheNav.Run(delegate {
        PersistModifiedProperties(cacheNav, action);
      });
    }

    protected void PersistModifiedProperties(DataNavigator nav, ActionsModel action)
    {
      if (action[ActionsDataField.CommandName].Modified)
      {
        nav.SetAttribute("commandName", action.CommandName, "CommandName");
      }
      if (action[ActionsDataField.CommandArgument].Modified)
      {
        nav.SetAttribute("commandArgument", action.CommandArgument, "CommandArgument");
      }
      if (action[ActionsDataField.Roles].Modified)
      {
        nav.SetAttribute("roles", action.Roles, "Roles");
      }
      if (action[ActionsDataField.CausesValidation].Modified)
      {
        // A true value is stored as null, matching the reading side, where anything other than
        // "false" means true.
        if (action.CausesValidation == true || action.CausesValidation == null)
        {
          action.CausesValidation = null;
        }
        nav.SetAttribute("causesValidation", action.CausesValidation, "CausesValidation");
      }
      if (action[ActionsDataField.Data].Modified)
      {
        // Data is stored as a child element rather than an attribute, and AllActions reads it back
        // with GetElement("c:data").
        nav.EnsureElement("data");
        nav.SetElement("data", action.Data, true, "Data");
      }
      if (action[ActionsDataField.WhenLastCommandName].Modified)
      {
        nav.SetAttribute("whenLastCommandName", action.WhenLastCommandName, "WhenLastCommandName");
      }
      if (action[ActionsDataField.WhenLastCommandArgument].Modified)
      {
        nav.SetAttribute("whenLastCommandArgument", action.WhenLastCommandArgument, "WhenLastCommandArgument");
      }
      if (action[ActionsDataField.WhenKeySelected].Modified)
      {
        // A false value is stored as null, matching the reading side, where only "true" means
        // true.
        if (action.WhenKeySelected == false || action.WhenKeySelected == null)
        {
          action.WhenKeySelected = null;
        }
        nav.SetAttribute("whenKeySelected", action.WhenKeySelected, "WhenKeySelected");
      }
      if (action[ActionsDataField.WhenTag].Modified)
      {
        nav.SetAttribute("whenTag", action.WhenTag, "WhenTag");
      }
      if (action[ActionsDataField.WhenView].Modified)
      {
        nav.SetAttribute("whenView", action.WhenView, "WhenView");
      }
      if (action[ActionsDataField.WhenHRef].Modified)
      {
        nav.SetAttribute("whenHRef", action.WhenHRef, "WhenHRef");
      }
      if (action[ActionsDataField.WhenClientScript].Modified)
      {
        nav.SetAttribute("whenClientScript", action.WhenClientScript, "WhenClientScript");
      }
      if (action[ActionsDataField.HeaderText].Modified)
      {
        nav.SetAttribute("headerText", action.HeaderText, "HeaderText");
      }
      if (action[ActionsDataField.Description].Modified)
      {
        nav.SetAttribute("description", action.Description, "Description");
      }
      if (action[ActionsDataField.Key].Modified)
      {
        nav.SetAttribute("key", action.Key, "Key");
      }
      if (action[ActionsDataField.CssClass].Modified)
      {
        nav.SetAttribute("cssClass", action.CssClass, "CssClass");
      }
      if (action[ActionsDataField.Notify].Modified)
      {
        nav.SetAttribute("notify", action.Notify, "Notify");
      }
      // The stored confirmation is parsed into a scratch model, the modified parts are laid over
      // it, and the text is rebuilt. If the stored text was plain, every part starts empty, so any
      // structured change replaces it.
      ActionsModel a = new ActionsModel();
      bool confirmationModified = false;
      ParseConfirmation(nav, a);
      // A survey excludes a controller, view, command and argument. Example: if both survey and
      // controller are modified, the survey clears the controller, then the controller clears the
      // survey, so the controller wins.
      if (action[ActionsDataField.ConfirmSurvey].Modified)
      {
        a.ConfirmSurvey = action.ConfirmSurvey;
        confirmationModified = true;
        a.ConfirmController = null;
        a.ConfirmView = null;
        a.ConfirmCommand = null;
        a.ConfirmArgument = null;
      }
      // Setting a controller clears the view. A view modified in the same update is applied just
      // below and survives.
      if (action[ActionsDataField.ConfirmController].Modified)
      {
        a.ConfirmController = action.ConfirmController;
        a.ConfirmView = null;
        a.ConfirmSurvey = null;
        confirmationModified = true;
      }
      if (action[ActionsDataField.ConfirmView].Modified)
      {
        a.ConfirmView = action.ConfirmView;
        confirmationModified = true;
      }
      if (action[ActionsDataField.ConfirmCommand].Modified)
      {
        a.ConfirmCommand = action.ConfirmCommand;
        confirmationModified = true;
      }
      if (action[ActionsDataField.ConfirmArgument].Modified)
      {
        a.ConfirmArgument = action.ConfirmArgument;
        confirmationModified = true;
      }
      if (action[ActionsDataField.ConfirmTitle].Modified)
      {
        a.ConfirmTitle = action.ConfirmTitle;
        confirmationModified = true;
      }
      if (confirmationModified)
      {
        // Parts are written in a fixed order, one "_name=value" line each, which is the form
        // ParseConfirmation reads back.
        StringBuilder buffer = new StringBuilder();
        if (!string.IsNullOrEmpty(a.ConfirmSurvey))
        {
          buffer.AppendFormat("_survey={0}\n", a.ConfirmSurvey);
        }
        if (!string.IsNullOrEmpty(a.ConfirmController))
        {
          buffer.AppendFormat("_controller={0}\n", a.ConfirmController);
        }
        if (!string.IsNullOrEmpty(a.ConfirmView))
        {
          buffer.AppendFormat("_view={0}\n", a.ConfirmView);
        }
        if (!string.IsNullOrEmpty(a.ConfirmCommand))
        {
          buffer.AppendFormat("_commandName={0}\n", a.ConfirmCommand);
        }
        if (!string.IsNullOrEmpty(a.ConfirmArgument))
        {
          buffer.AppendFormat("_commandArgument={0}\n", a.ConfirmArgument);
        }
        if (!string.IsNullOrEmpty(a.ConfirmTitle))
        {
          buffer.AppendFormat("_title={0}\n", a.ConfirmTitle);
        }
        // When every part is empty, the confirmation becomes null instead of an empty string.
        if (buffer.Length == 0)
        {
          action.Confirmation = null;
        }
        else
        {
          action.Confirmation = buffer.ToString();
        }
      }
      // This check comes after the rebuild, so when it applies, the text written is the rebuilt
      // one.
      if (action[ActionsDataField.Confirmation].Modified)
      {
        nav.SetAttribute("confirmation", action.Confirmation, "Confirmation");
      }
    }

    /// <summary>
    /// A copy keeps the source action in place, and the pasted duplicate gets an id unique within
    /// the target group.
    /// </summary>
    [Rule("copy")]
    public void copyImplementation(ActionsModel target)
    {
      DropNodes(target, false);
    }

    /// <summary>
    /// Delete is turned into remove: after UseSelfAsGenericDataParameter, removeImplementation
    /// reads its item list through ReadGenericDataParameter as usual.
    /// </summary>
    [Rule("Delete")]
    public void DeleteImplementation(ActionsModel instance)
    {
      PreventDefault();
      UseSelfAsGenericDataParameter();
      removeImplementation(instance);
    }
  }
}

/*
 * Exposes the controls placed in one container of one application page as a read-only list.
 * Update, Insert and Delete are all cancelled with PreventDefault. GetData reads each matching
 * control's id, name and container from the page XML through a PageNavigator.
 */
using System;
using System.Collections.Generic;
using System.Web;
using PelneLia.Data;
using PelneLia.Models;
using PelneLia.Services.Rest;
using PelneLia.Rules;

namespace PelneLia.Rules
{
  public class ControlsBusinessRules : SharedBusinessRules
  {
    [Rule("Update")]
    public void UpdateImplementation(ControlsModel instance)
    {
      PreventDefault();
    }

    [Rule("Insert")]
    public void InsertImplementation(ControlsModel instance)
    {
      PreventDefault();
    }

    [Rule("Delete")]
    public void DeleteImplementation(ControlsModel instance)
    {
      PreventDefault();
    }

    [Rule("GetData")]
    public void GetDataImplementation(ControllersModel instance)
    {
      ResultSetArray = AllControls();
    }

    /// <summary>
    /// The page and container ids from the current resource pick the controls, and the Controls
    /// identifier is handed to the navigator with an id filter. No error is raised when nothing
    /// matches; the list is simply empty.
    /// </summary>
    public static List<ControlsModel> AllControls()
    {
      var results = new List<ControlsModel>();

      FieldValue[] pageIdentifier = RESTfulResource.Current.LookupNavigationIdentifier("Pages");
      FieldValue[] containerIdentifier = RESTfulResource.Current.LookupNavigationIdentifier("Containers");
      FieldValue[] controlIdentifier = RESTfulResource.Current.LookupNavigationIdentifier("Controls");
      string xpath = string.Format("/a:application/a:pages/a:page[@name={0}]/a:controls/a:control[@container={1}]", XPathLiteral(pageIdentifier[0].Value), XPathLiteral(containerIdentifier[0].Value) );
      
      PageNavigator nav = new PageNavigator(xpath, controlIdentifier, "[@id='{0}']");

      while (nav.MoveNext())
      {
        ControlsModel item = new ControlsModel
        {
          Id = nav.GetAttribute("id"),
          Name = nav.GetAttribute("name"),
          Container = nav.GetAttribute("container")
        };

        results.Add(item);
      }
      return results;
    }

    /// <summary>
    /// Quotes a value as an XPath string literal, as in the actions rules: single quotes by
    /// default, double quotes when the value holds a single quote, and concat when it holds both.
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

  }
}

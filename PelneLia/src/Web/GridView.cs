/*
 * Declares PagerLocation and ActionButtonLocation, which share the names None, Top, Bottom and
 * TopAndBottom.
 */
using System.Web;
using System.Web.Compilation;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using System.Xml.XPath;
using PelneLia.Data;
using PelneLia.Services;
using System.Runtime.CompilerServices;

namespace PelneLia.Web
{
  #region PagerLocation

  public enum PagerLocation
  {
    None,
    Top,
    Bottom,
    TopAndBottom
  }
  #endregion

  #region ActionButtonLocation

  public enum ActionButtonLocation
  {
    /// <summary>
    /// Auto shifts the shared names by one: Top is 2 here but 1 in PagerLocation.
    /// </summary>
    Auto,
    None,
    Top,
    Bottom,
    TopAndBottom
  }
  #endregion
}

/*
 * Names three auto-hide modes, Nothing, Self and Container; Nothing is 0 and so is the enum's
 * default value.
 */
using System.ComponentModel;
using System.Web;
using System.Web.Compilation;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using System.Xml.XPath;
using PelneLia.Data;
using PelneLia.Services;

namespace PelneLia.Web
{
  #region AutoHideMode

  public enum AutoHideMode
  {
    Nothing,
    Self,
    Container
  }
  #endregion
}

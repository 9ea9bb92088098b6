/*
 * Names two selection modes, Single and Multiple; Single is 0, so an unset DataViewSelectionMode
 * field reads as Single.
 */
using System;
using System.Web;
using System.Web.Compilation;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using System.Xml.XPath;
using PelneLia.Services;
using PelneLia.Data;

namespace PelneLia.Web
{
  #region DataViewSelectionMode

  public enum DataViewSelectionMode
  {
    Single,
    Multiple
  }
  #endregion
}

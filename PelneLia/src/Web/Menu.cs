/*
 * Declares five menu enums; all but MenuHoverStyle are numbered implicitly from 0, and
 * MenuOrientation has only one member, Horizontal.
 */
using System.Web.UI;
using System.Xml.Xsl;
using System.Web;
using System.Web.Compilation;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml.XPath;
using PelneLia.Services;
using PelneLia.Web;

namespace PelneLia.Web
{
  #region MenuHoverStyle
  public enum MenuHoverStyle
  {
    /// <summary>
    /// Values start at 1, so default(MenuHoverStyle), the value of an unset field, is 0 and matches
    /// no named member.
    /// </summary>
    Click = 1,
    Auto = 2,
    ClickAndStay = 3
  }
  #endregion

  #region MenuItemDescriptionStyle
  public enum MenuItemDescriptionStyle
  {
    None,
    Inline,
    ToolTip
  }
  #endregion

  #region MenuPopupPosition
  public enum MenuPopupPosition
  {
    Left,
    Right
  }
  #endregion

  #region MenuOrientation
  public enum MenuOrientation
  {
    Horizontal
  }
  #endregion

  #region MenuPresentationStyle
  public enum MenuPresentationStyle
  {
    MultiLevel,
    TwoLevel,
    NavigationButton
  }
  #endregion
}

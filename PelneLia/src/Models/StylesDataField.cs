/*
 * Names three style fields, Id, ClassName and Expression, taking the values 0, 1 and 2 in that
 * order.
 */
using System.Data.Common;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using PelneLia.Services;
using PelneLia;
using PelneLia.Web;
using PelneLia.Data;

namespace PelneLia.Models
{
    public enum StylesDataField
    {
        Id,
        ClassName,
        Expression
    }
}

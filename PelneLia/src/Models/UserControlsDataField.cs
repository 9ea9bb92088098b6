/*
 * Names five user-control fields, numbered implicitly from 0, so Name is 0 and FileName is 4;
 * their order fixes their values.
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
    public enum UserControlsDataField
    {
        Name,
        Prefix,
        Generate,
        Body,
        FileName
    }
}

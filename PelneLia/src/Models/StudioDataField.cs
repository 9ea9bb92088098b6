/*
 * Names a single field, Version, whose value is 0, so it equals the default of StudioDataField.
 */
using System;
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
    public enum StudioDataField
    {
        Version
    }
}

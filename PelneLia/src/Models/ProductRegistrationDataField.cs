/*
 * Names two fields, ActivationCode and StudioPort; with no explicit values they take the integers
 * 0 and 1 in declaration order.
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
    public enum ProductRegistrationDataField
    {
        ActivationCode,
        StudioPort
    }
}

/*
 * Names eleven project fields from Id to Namespace, numbered implicitly from 0 by position, so Id
 * is 0 and Namespace is 10.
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
    public enum ProjectsDataField
    {
        /// <summary>
        /// Id, as the first member, is also the enum's default value.
        /// </summary>
        Id,
        Name,
        Path,
        Language,
        Framework,
        Group,
        Type,
        Uri,
        Created,
        Modified,
        Namespace
    }
}

/*
 * Names twenty-one view fields, numbered implicitly from 0 in declaration order, from Id at 0 to
 * AccessControlRules at 20.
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
    public enum ViewsDataField
    {
        Id,
        Type,
        CommandId,
        Label,
        SortExpression,
        BaseViewId,
        Access,
        Filter,
        Group,
        GroupExpression,
        ReportFont,
        ReportLabel,
        ReportOrientation,
        ReportTemplate,
        /// <summary>
        /// showInSelector starts with a lower-case letter, and its name as text, for example from
        /// ToString, keeps that spelling.
        /// </summary>
        showInSelector,
        Tags,
        HeaderText,
        HasDataFields,
        HasCategories,
        HasStyles,
        AccessControlRules
    }
}

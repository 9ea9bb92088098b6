/*
 * Names eight rule fields, numbered implicitly from 0 by position, so inserting or reordering
 * members shifts every later integer value.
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
    public enum RulesDataField
    {
        Id,
        Type,
        CommandName,
        CommandArgument,
        Phase,
        Script,
        FileName,
        ScriptLanguage
    }
}

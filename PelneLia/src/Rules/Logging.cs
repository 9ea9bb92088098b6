/*
 * Declares ModifyXmlDelegate, a delegate taking no arguments and returning nothing.
 */
using PelneLia;
using PelneLia.Services;
using System.Web;

namespace PelneLia.Rules
{
  #region ModifyXmlDelegate

  public delegate void ModifyXmlDelegate();
  #endregion
}

/*
 * Names three application features, numbered 0 to 2 in declaration order, DynamicAccessControlList
 * being 0.
 */
using System.Web;
using PelneLia.Services;
using PelneLia.Services.Rest;
using PelneLia.Web;

namespace PelneLia.Services
{
  #region ApplicationFeature

  public enum ApplicationFeature
  {
      DynamicAccessControlList,
      DynamicControllerCustomization,
      WorkflowRegister
  }
  #endregion
  }

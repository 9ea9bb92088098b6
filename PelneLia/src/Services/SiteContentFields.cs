/*
 * Names sixteen site content fields, numbered implicitly from 0, so SiteContentId is 0, the
 * default, and ModifiedDate is 15.
 */
using PelneLia;
using PelneLia.Services;
using System.Web;
using System.Web.Configuration;
using System.Runtime.CompilerServices;

namespace PelneLia.Services
{
  #region SiteContentFields

  public enum SiteContentFields
  {
      SiteContentId,
      DataFileName,
      DataContentType,
      Length,
      Path,
      Data,
      Roles,
      Users,
      Text,
      CacheProfile,
      RoleExceptions,
      UserExceptions,
      Schedule,
      ScheduleExceptions,
      CreatedDate,
      ModifiedDate
  }
  #endregion
  }

using System.Collections.Generic;
using System.Xml.XPath;

namespace PelneLia.Services.Rest {
  /// <summary>
  /// Field name -> the c:field node of the controller.
  /// </summary>
  public class ConfigDictionary : Dictionary<string, XPathNavigator> {
  }
}

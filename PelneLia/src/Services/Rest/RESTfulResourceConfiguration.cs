using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json.Linq;

namespace PelneLia.Services.Rest {
  /// <summary>
  /// The target controller of a resource, its fields, and the parameters of its filter.
  /// </summary>
  public class RESTfulResourceConfiguration {

    private ConfigDictionary _fieldMap = new ConfigDictionary();

    private SortedDictionary<string, object> _parameters = new SortedDictionary<string, object>();

    public string ControllerName { get; set; }

    public ConfigDictionary FieldMap {
      get {
        return _fieldMap;
      }
    }

    public SortedDictionary<string, object> Parameters {
      get {
        return _parameters;
      }
    }

    /// <summary>
    /// The query parameter that holds the filter.
    /// </summary>
    public string FilterParam {
      get {
        return "filter";
      }
    }

    public static JObject CreateMeta(string description) {
      JObject meta = new JObject();
      meta["description"] = description;
      // the answer of the request carries it as "_meta"
      HttpContext.Current.Items["RESTfulResource_Meta"] = meta;
      return meta;
    }
  }
}

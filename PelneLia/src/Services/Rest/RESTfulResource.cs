using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.XPath;
using PelneLia.Data;
using PelneLia.Handlers;

namespace PelneLia.Services.Rest {
  /// <summary>
  /// The resource named by the request path, one per request. A path segment equal to a controller
  /// name in kebab case (or views, categories, data-fields) names a collection, and the segment
  /// after it is its identifier. The last controller named is the target. A final segment that
  /// names a custom command of the target, or a blob field registered in BlobFactory that a rule
  /// download{Field} of the target downloads, is that command or field.
  /// </summary>
  public class RESTfulResource : RESTfulResourceConfiguration {

    private static SortedDictionary<string, string[]> _collections;

    private SortedDictionary<string, string> _identifiers = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private List<FieldValue> _filter = new List<FieldValue>();

    public RESTfulResource(HttpRequest request) {
      HttpMethod = request.HttpMethod;
      string path = request.Path.TrimEnd('/');
      SelfUrl = path;
      RawUrl = path;
      Match m = Regex.Match(path, @"^(.*?/v2)(/.*)?$", RegexOptions.IgnoreCase);
      if (!m.Success) {
        return;
      }
      string[] segments = m.Groups[2].Value.TrimStart('/').Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
      for (int i = 0; i < segments.Length; i++) {
        string segment = segments[i];
        string[] collection;
        if (Collections.TryGetValue(segment, out collection)) {
          if (collection[1] != null) {
            ControllerName = collection[1];
            Identifier = null;
          }
          if (i + 1 < segments.Length) {
            if (i + 2 == segments.Length && collection[1] != null && IsCommand(collection[1], segments[i + 1])) {
              continue;
            }
            string id = segments[++i];
            _identifiers[collection[0]] = id;
            if (collection[1] != null) {
              Identifier = id;
              if (!_identifiers.ContainsKey(collection[1])) {
                _identifiers[collection[1]] = id;
              }
            }
          }
        }
        else if (segment == "parent" && Identifier != null) {
          // {collection}/{id}/parent[/{child}]: the items under {id}; "root" is the top level (no identifier)
          if (i + 1 == segments.Length) {
            // the listing: the items whose Parent is {id} (none for root)
            _filter.Add(new FieldValue("Parent", Identifier == "root" ? null : Identifier));
          }
          if (Identifier == "root" || i + 1 == segments.Length) {
            _identifiers.Remove(ControllerName);
          }
          Identifier = null;
          if (i + 1 < segments.Length && !(i + 2 == segments.Length && IsCommand(ControllerName, segments[i + 1]))) {
            Identifier = segments[++i];
            _identifiers[ControllerName] = Identifier;
          }
        }
        else if (i == segments.Length - 1 && ControllerName != null && IsCommand(ControllerName, segment)) {
          Command = segment;
          SelfUrl = path.Substring(0, path.Length - segment.Length - 1);
        }
        else if (i == segments.Length - 1 && ControllerName != null && BlobFactory.Find(ControllerName, ToPascalCase(segment)) != null && IsCommand(ControllerName, "download" + ToPascalCase(segment))) {
          BlobField = BlobFactory.Find(ControllerName, ToPascalCase(segment)).Field;
          SelfUrl = path.Substring(0, path.Length - segment.Length - 1);
        }
        else {
          ThrowError(404, "invalid_path", "The path segment '{0}' is not valid.", segment);
        }
      }
      if (ControllerName != null) {
        ControllerConfiguration config = DataControllerBase.CreateConfigurationInstance(typeof(RESTfulResource), ControllerName);
        foreach (XPathNavigator field in config.Select("/c:dataController/c:fields/c:field")) {
          string name = field.GetAttribute("name", string.Empty);
          FieldMap[name] = field.Clone();
          if (KeyField == null && field.GetAttribute("isPrimaryKey", string.Empty) == "true") {
            KeyField = name;
          }
        }
        foreach (XPathNavigator view in config.Select("/c:dataController/c:views/c:view")) {
          View = view.GetAttribute("id", string.Empty);
          break;
        }
      }
    }

    public static RESTfulResource Current {
      get {
        RESTfulResource resource = (RESTfulResource)HttpContext.Current.Items["RESTfulResource_Current"];
        if (resource == null) {
          resource = new RESTfulResource(HttpContext.Current.Request);
          HttpContext.Current.Items["RESTfulResource_Current"] = resource;
        }
        return resource;
      }
    }

    /// <summary>
    /// Controller names in kebab case -> { collection name, target controller or null }.
    /// </summary>
    private static SortedDictionary<string, string[]> Collections {
      get {
        if (_collections == null) {
          SortedDictionary<string, string[]> collections = new SortedDictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
          foreach (string resourceName in typeof(RESTfulResource).Assembly.GetManifestResourceNames()) {
            Match m = Regex.Match(resourceName, @"^PelneLia\.Controllers\.(\w+)\.xml$");
            if (m.Success) {
              string name = m.Groups[1].Value;
              collections[Regex.Replace(name, @"(?<=[a-z0-9])([A-Z])", "-$1").ToLower()] = new string[] { name, name };
            }
          }
          collections["views"] = new string[] { "Views", null };
          collections["categories"] = new string[] { "Categories", null };
          collections["data-fields"] = new string[] { "DataFields", "Fields" };
          _collections = collections;
        }
        return _collections;
      }
    }

    public FieldValue[] this[string collectionName] {
      get {
        return LookupNavigationIdentifier(collectionName);
      }
    }

    public FieldValue[] LookupNavigationIdentifier(string collectionName) {
      string id;
      if (_identifiers.TryGetValue(collectionName, out id)) {
        return new FieldValue[] { new FieldValue(collectionName, ToKeyValue(collectionName, id)) };
      }
      return null;
    }

    /// <summary>
    /// The identifier as its controller's Int32 key takes it (field items are named by position).
    /// </summary>
    private static object ToKeyValue(string collectionName, string id) {
      int position;
      string[] collection;
      if (!Collections.TryGetValue(Regex.Replace(collectionName, @"(?<=[a-z0-9])([A-Z])", "-$1").ToLower(), out collection) || collection[1] == null || !int.TryParse(id, out position)) {
        return id;
      }
      ControllerConfiguration config = DataControllerBase.CreateConfigurationInstance(typeof(RESTfulResource), collection[1]);
      foreach (XPathNavigator field in config.Select("/c:dataController/c:fields/c:field[@isPrimaryKey='true' and @type='Int32']")) {
        return position;
      }
      return id;
    }

    /// <summary>
    /// The identifier of the target item, or null when the target is a collection.
    /// </summary>
    public string Identifier { get; private set; }

    /// <summary>
    /// The primary key field of the target controller.
    /// </summary>
    public string KeyField { get; private set; }

    public string View { get; private set; }

    public string Command { get; private set; }

    public string BlobField { get; private set; }

    public string SelfUrl { get; private set; }

    public string RawUrl { get; set; }

    public string Location {
      get {
        return SelfUrl;
      }
    }

    public string HttpMethod { get; private set; }

    public List<FieldValue> Filter {
      get {
        return _filter;
      }
    }

    public bool WasMoved { get; set; }

    /// <summary>
    /// Makes the item with the key (one that a write created or renamed) the target, at its Location.
    /// </summary>
    public void MoveTo(string id) {
      if (id == Identifier) {
        return;
      }
      SelfUrl = (Identifier == null ? SelfUrl : SelfUrl.Substring(0, SelfUrl.LastIndexOf('/'))) + "/" + id;
      RawUrl = SelfUrl;
      Identifier = id;
      _identifiers[ControllerName] = id;
      WasMoved = true;
    }

    private static bool IsCommand(string controller, string name) {
      if (Regex.IsMatch(name, @"^(Select|Insert|Update|Delete)$", RegexOptions.IgnoreCase)) {
        return false;
      }
      ControllerConfiguration config = DataControllerBase.CreateConfigurationInstance(typeof(RESTfulResource), controller);
      foreach (XPathNavigator rule in config.Select("/c:dataController/c:businessRules/c:rule")) {
        if (Regex.IsMatch(name, "^(" + rule.GetAttribute("commandName", string.Empty) + ")$", RegexOptions.IgnoreCase)) {
          return true;
        }
      }
      return false;
    }

    public static string ToPascalCase(string name) {
      return Regex.Replace(name, @"(^|-)(\w)", m => m.Groups[2].Value.ToUpper());
    }

    public static void ThrowError(string error, string message, params object[] args) {
      ThrowError(400, error, message, args);
    }

    public static void ThrowError(int httpCode, string error, string message, params object[] args) {
      throw new RESTfulResourceException(httpCode, error, args.Length > 0 ? string.Format(message, args) : message);
    }

    /// <summary>
    /// The flag is accepted as the callers give it; it does not change the error.
    /// </summary>
    public static void ThrowError(int httpCode, bool flag, string error, string message, params object[] args) {
      ThrowError(httpCode, error, message, args);
    }
  }
}

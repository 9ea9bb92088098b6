/*
 * Serves the RESTful API. HandleRequest adds CORS headers, answers OPTIONS at once, checks a
 * bearer token or API key, and resolves the target from the path through RESTfulResource.Current.
 * A GET reads an item or collection, or streams a blob field through its download rule. Other
 * methods run Insert, Update, Delete or a custom command through Execute, with values that
 * ParseBody and CreateValues build from the body, and then read the item back. Any failure inside
 * the try, including path errors thrown while the resource is built, is written as a JSON error
 * with its HttpCode or 500.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelneLia.Data;
using PelneLia.Handlers;

namespace PelneLia.Services.Rest {
  /// <summary>
  /// The RESTful API at /v2/...: the handler writes every answer itself and returns null.
  /// </summary>
  public class V2ServiceRequestHandlerBase : ServiceRequestHandler {

    public static string[] SupportedMethods = new string[] { "GET", "POST", "PUT", "PATCH", "DELETE", "OPTIONS" };

    public override string[] AllowedMethods {
      get {
        return SupportedMethods;
      }
    }

    public override bool WrapOutput {
      get {
        return false;
      }
    }

    /// <summary>
    /// The body is parsed in HandleRequest, so that its errors are answered as the API's errors.
    /// </summary>
    public override JObject Parse(string args) {
      // The raw text is kept under "body" and read back as args["body"] when HandleRequest builds
      // the action's values.
      JObject result = new JObject();
      result["body"] = args;
      return result;
    }

    public override object HandleRequest(DataControllerService service, JObject args) {
      HttpContext context = HttpContext.Current;
      HttpResponse response = context.Response;
      // CORS headers go out before the OPTIONS check, so a preflight gets them too, and a
      // preflight returns before authorization is checked.
      foreach (KeyValuePair<string, string> header in ApplicationServicesBase.Current.CorsConfiguration(context.Request)) {
        response.AppendHeader(header.Key, header.Value);
      }
      if (context.Request.HttpMethod == "OPTIONS") {
        return null;
      }
      try {
        if (!IsAuthorized(context)) {
          // forms authentication would turn the 401 into a redirect to its login page
          response.SuppressFormsAuthenticationRedirect = true;
          RESTfulResource.ThrowError(401, "unauthorized", "The request is not authorized.");
        }
        RESTfulResource resource = RESTfulResource.Current;
        // ControllerName stays null when the path has no /v2 part or names only views or
        // categories, whose collections have no target controller, so GET /v2/views ends here with
        // 404.
        if (resource.ControllerName == null) {
          RESTfulResource.ThrowError(404, "invalid_path", "The path does not name a resource.");
        }
        string method = resource.HttpMethod;
        if (resource.BlobField != null && method == "GET") {
          Download(service, resource, response);
          return null;
        }
        if (method == "GET" && resource.Command == null) {
          string filter = context.Request.QueryString[resource.FilterParam];
          if (!string.IsNullOrEmpty(filter)) {
            FilterBuilder.Create().Initialize(filter, resource).Execute();
          }
          WriteJson(response, 200, Read(service, resource));
          return null;
        }
        string commandName = resource.Command;
        // commands are POST; an update or a delete names its item
        if (method != "POST" && (commandName != null || resource.Identifier == null)) {
          // For example, PUT /v2/orders (no identifier) and GET /v2/orders/approve (a command)
          // answer 405, while DELETE /v2/orders/7 goes on.
          RESTfulResource.ThrowError(405, "invalid_method", "The method {0} is not allowed on '{1}'.", method, resource.RawUrl);
        }
        // POST without a command is Insert even when the path names an item, and CreateValues then
        // adds that identifier as the key; PUT and PATCH both become Update.
        if (commandName == null) {
          if (method == "POST") {
            commandName = "Insert";
          }
          else if (method == "DELETE") {
            commandName = "Delete";
          }
          else {
            commandName = "Update";
          }
        }
        ActionArgs actionArgs = new ActionArgs() {
          CommandName = commandName,
          Values = CreateValues(resource, ParseBody(context, (string)args["body"])).ToArray()
        };
        ActionResult result = Execute(service, resource, actionArgs);
        FieldValue key = resource.KeyField != null ? actionArgs[resource.KeyField] : null;
        if (resource.Command == null && method != "DELETE" && key != null && key.Value != null) {
          // the answer is the item written, under the key that the rules gave it
          resource.MoveTo(Convert.ToString(key.Value));
        }
        // For example, POST /v2/orders whose rules leave key 42 calls MoveTo("42"), so RawUrl
        // becomes /v2/orders/42 and is sent as Location; a key equal to the path's identifier
        // moves nothing and sends no Location.
        if (resource.WasMoved) {
          response.AppendHeader("Location", resource.RawUrl);
        }
        if (result.RESTfulResult != null) {
          WriteJson(response, 200, result.RESTfulResult);
        }
        else if (method == "DELETE") {
          response.StatusCode = 204;
        }
        else {
          // Read uses the moved identifier and throws 404 when the page has no rows; meta that
          // CreateMeta put in HttpContext.Items during the command is attached as _meta.
          JToken answer = Read(service, resource);
          JObject meta = context.Items["RESTfulResource_Meta"] as JObject;
          if (meta != null) {
            answer["_meta"] = meta;
          }
          WriteJson(response, 200, answer);
        }
      }
      catch (Exception ex) {
        RESTfulResourceException error = ex as RESTfulResourceException;
        response.ClearContent();
        JObject reason = new JObject();
        // Only RESTfulResourceException carries its own reason and code; any other exception
        // becomes internal_error with 500 and its own message.
        reason["reason"] = error != null ? error.Error : "internal_error";
        reason["message"] = ex.Message;
        JObject answer = new JObject();
        answer["error"] = reason;
        WriteJson(response, error != null ? error.HttpCode : 500, answer);
      }
      return null;
    }

    private bool IsAuthorized(HttpContext context) {
      string authorization = context.Request.Headers["Authorization"];
      // The token is the text after the 7 characters of "Bearer "; without a valid token, the
      // application's API key check decides.
      if (authorization != null && authorization.StartsWith("Bearer ") && ApplicationServicesBase.Current.ValidateToken(authorization.Substring(7).Trim())) {
        return true;
      }
      return ApplicationServicesBase.Current.ValidateRESTfulApiKey(context.ApplicationInstance);
    }

    private void WriteJson(HttpResponse response, int statusCode, object value) {
      response.StatusCode = statusCode;
      response.ContentType = "application/json";
      response.Write(JsonConvert.SerializeObject(value));
    }

    /// <summary>
    /// The item as {field: value, ..., "_links": {"self": {"href": url}}}, or the collection as
    /// {"count": n, "collection": [items]}.
    /// </summary>
    private JToken Read(DataControllerService service, RESTfulResource resource) {
      PageRequest request = new PageRequest() {
        RequiresRowCount = true
      };
      ViewPage page = service.GetPage(resource.ControllerName, resource.View, request);
      JArray items = new JArray();
      foreach (object[] row in page.Rows) {
        JObject item = new JObject();
        string key = null;
        for (int i = 0; i < page.Fields.Count; i++) {
          string name = page.Fields[i].Name;
          object value = row[i];
          // The key is taken before the skip below, so a self link still gets it when the key
          // field is virtual or on demand.
          if (name == resource.KeyField) {
            key = Convert.ToString(value);
          }
          System.Xml.XPath.XPathNavigator field;
          if (resource.FieldMap.TryGetValue(name, out field) && (field.GetAttribute("isVirtual", string.Empty) == "true" || field.GetAttribute("onDemand", string.Empty) == "true")) {
            continue;
          }
          item[char.ToLower(name[0]) + name.Substring(1)] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }
        JObject self = new JObject();
        // On an item the link is the resource's own URL; in a collection each row gets SelfUrl
        // plus its key, as /v2/orders/42.
        self["href"] = resource.Identifier != null ? resource.SelfUrl : resource.SelfUrl + "/" + key;
        JObject links = new JObject();
        links["self"] = self;
        item["_links"] = links;
        items.Add(item);
      }
      if (resource.Identifier != null) {
        if (items.Count == 0) {
          RESTfulResource.ThrowError(404, "invalid_path", "The resource '{0}' does not exist.", resource.SelfUrl);
        }
        return items[0];
      }
      JObject collection = new JObject();
      collection["count"] = page.TotalRowCount;
      collection["collection"] = items;
      return collection;
    }

    /// <summary>
    /// Runs download{Field} with the field set to the output stream; the rule writes the blob.
    /// </summary>
    private static ActionResult Execute(DataControllerService service, RESTfulResource resource, ActionArgs actionArgs) {
      // Every command of this handler runs here, whether Insert, Update, Delete, a custom command
      // or download{Field}; rule errors are joined with newlines into one plain Exception.
      ActionResult result = service.Execute(resource.ControllerName, resource.View, actionArgs);
      if (result.Errors.Count > 0) {
        // the errors of the rules answer 500, as the exceptions they came from
        throw new Exception(string.Join("\n", result.Errors));
      }
      return result;
    }

    private void Download(DataControllerService service, RESTfulResource resource, HttpResponse response) {
      // the item must exist (404 otherwise)
      Read(service, resource);
      // An empty body leaves only the key taken from the path's identifier.
      List<FieldValue> values = CreateValues(resource, new JObject());
      values.Add(new FieldValue(resource.BlobField, null, response.OutputStream));
      ActionArgs actionArgs = new ActionArgs() {
        CommandName = "download" + resource.BlobField,
        Values = values.ToArray()
      };
      Execute(service, resource, actionArgs);
      // The content type and file name come from BlobHandlerInfo.Current as the download rule left
      // them; the attachment header is sent only when a file name is known.
      BlobHandlerInfo info = BlobHandlerInfo.Current;
      response.StatusCode = 200;
      response.ContentType = info.ContentType;
      if (!string.IsNullOrEmpty(info.FileName)) {
        response.AppendHeader("Content-Disposition", string.Format("attachment; filename=\"{0}\"", info.FileName));
      }
    }

    /// <summary>
    /// A JSON or YAML body, or a form: its field names are property paths such as parameters.data.
    /// </summary>
    private JObject ParseBody(HttpContext context, string body) {
      string contentType = context.Request.ContentType ?? string.Empty;
      // Form bodies ignore the raw text: a key parameters.data with value x becomes {"parameters":
      // {"data": "x"}}.
      if (contentType.StartsWith("multipart/form-data") || contentType.StartsWith("application/x-www-form-urlencoded")) {
        JObject form = new JObject();
        foreach (string key in context.Request.Form.AllKeys) {
          string[] path = key.Split('.');
          JObject target = form;
          for (int i = 0; i < path.Length - 1; i++) {
            if (!(target[path[i]] is JObject)) {
              target[path[i]] = new JObject();
            }
            target = (JObject)target[path[i]];
          }
          target[path[path.Length - 1]] = context.Request.Form[key];
        }
        return form;
      }
      if (string.IsNullOrWhiteSpace(body)) {
        return new JObject();
      }
      return TextUtility.ParseYamlOrJson(body);
    }

    /// <summary>
    /// The body's properties as modified field values (a.b becomes A_B), and the key of the item.
    /// </summary>
    private List<FieldValue> CreateValues(RESTfulResource resource, JObject body) {
      List<FieldValue> values = new List<FieldValue>();
      AddValues(resource, body, string.Empty, values);
      // For PUT /v2/orders/7 with {"orderId": 8} and KeyField OrderId, the value is 8 with old
      // value 7; without that property the key is added with value 7.
      if (resource.Identifier != null && resource.KeyField != null) {
        FieldValue key = values.Find(v => v.Name == resource.KeyField);
        if (key != null) {
          key.OldValue = resource.Identifier;
        }
        else {
          values.Add(new FieldValue(resource.KeyField, resource.Identifier));
        }
      }
      return values;
    }

    private void AddValues(RESTfulResource resource, JObject obj, string prefix, List<FieldValue> values) {
      foreach (JProperty property in obj.Properties()) {
        // Each name gets its first letter upper cased and the parent's prefix, so {"a": {"b": 1}}
        // yields A_B = 1.
        string name = prefix + char.ToUpper(property.Name[0]) + property.Name.Substring(1);
        // A nested object whose flattened name is itself a field is kept whole, and such objects
        // and all arrays are stored as their JSON text.
        if (property.Value is JObject && !resource.FieldMap.ContainsKey(name)) {
          AddValues(resource, (JObject)property.Value, name + "_", values);
        }
        else {
          JValue value = property.Value as JValue;
          values.Add(new FieldValue(name, null, value != null ? value.Value : property.Value.ToString()));
        }
      }
    }
  }
}

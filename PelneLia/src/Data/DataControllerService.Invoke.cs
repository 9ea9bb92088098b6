/*
 * Routes each request to the service request handler named by the route's methodName, reads and
 * parses the body through that handler, and writes its result as JSON, YAML or XML according to
 * the handler's output content type. Failures become an HTTP status plus the handler's own error
 * answer. The remaining methods serve clients directly: sign-in, roles and themes go to
 * ApplicationServices; permalinks live in per-user JSON files; survey definitions are read from
 * disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelneLia.Services;

namespace PelneLia.Data {
    /// <summary>
    /// The dispatcher of /_invoke/{methodName} and /v2/... (method "v2") to ApplicationServicesBase.RequestHandlers,
    /// and the service methods of the handlers that are not data.
    /// </summary>
    public partial class DataControllerService : IHttpHandler {

        /// <summary>
        /// ASP.NET may reuse one instance for many requests; ProcessRequest keeps all request state
        /// in locals.
        /// </summary>
        public bool IsReusable {
            get {
                return true;
            }
        }

        public void ProcessRequest(HttpContext context) {
            var request = context.Request;
            var response = context.Response;
            var routeData = RouteTable.Routes.GetRouteData(new HttpContextWrapper(context));
            var methodName = routeData == null ? null : (string)routeData.Values["methodName"];
            // A route without the segment reaches the "v2" handler.
            if (string.IsNullOrEmpty(methodName))
                methodName = "v2";
            ServiceRequestHandler handler;
            // An unknown method answers 404 with the error built by HandleException (with no args)
            // and never reads the body.
            if (!ApplicationServicesBase.RequestHandlers.TryGetValue(methodName, out handler)) {
                response.StatusCode = 404;
                response.ContentType = "application/json";
                var error = ApplicationServicesBase.Current.HandleException(null, new HttpException(404, string.Format("Method '{0}' is not supported.", methodName)));
                response.Write(JsonConvert.SerializeObject(error));
                return;
            }
            JObject args = null;
            object result = null;
            try {
                // The status is set before the throw, so the catch below keeps 405.
                if (!handler.AllowedMethods.Contains(request.HttpMethod, StringComparer.OrdinalIgnoreCase)) {
                    response.StatusCode = 405;
                    throw new HttpException(405, string.Format("Method {0} is not allowed.", request.HttpMethod));
                }
                var body = new StreamReader(request.InputStream, request.ContentEncoding).ReadToEnd();
                // Rewinds a seekable stream so a handler that reads the InputStream itself still
                // sees the whole body.
                if (request.InputStream.CanSeek)
                    request.InputStream.Position = 0;
                // A blank body gives an empty JObject rather than calling Parse.
                args = string.IsNullOrWhiteSpace(body) ? new JObject() : handler.Parse(body);
                result = handler.HandleRequest(this, args);
            }
            catch (ThreadAbortException) {
                // response.End() has completed the request
                throw;
            }
            catch (Exception ex) {
                // An HttpException sets its own code; any other error gives 500, unless the
                // handler already set a status of 400 or more (a 403 set before the throw stays
                // 403).
                if (ex is HttpException)
                    response.StatusCode = ((HttpException)ex).GetHttpCode();
                else if (response.StatusCode < 400)
                    response.StatusCode = 500;
                result = handler.HandleException(args, ex);
            }
            // With no result and no wrapping, the response has no body and keeps its current
            // status.
            if (result == null && !handler.WrapOutput)
                return;
            // Wrapping nests the result under "d", so 5 is written as {"d":5}.
            var json = JsonConvert.SerializeObject(handler.WrapOutput ? new { d = result } : result);
            var contentType = handler.OutputContentType();
            response.ContentType = contentType;
            // The content type's suffix chooses the format; for YAML the JSON is first turned into
            // plain dictionaries, lists and values.
            if (contentType.EndsWith("yaml")) {
                var yaml = new YamlDotNet.Serialization.SerializerBuilder().Build();
                response.Write(yaml.Serialize(ToPlainObject(JToken.Parse(json))));
            }
            else if (contentType.EndsWith("xml")) {
                var token = JToken.Parse(json);
                // XML needs one root object, so an array or single value is nested under "d"
                // ([1,2] becomes {"d":[1,2]}) before being rooted at "result".
                if (token.Type != JTokenType.Object)
                    token = new JObject(new JProperty("d", token));
                response.Write(JsonConvert.DeserializeXmlNode(token.ToString(), "result").OuterXml);
            }
            else
                response.Write(json);
        }

        /// <summary>
        /// Recursive: objects become dictionaries, arrays become lists, and leaves become their
        /// underlying CLR values.
        /// </summary>
        static object ToPlainObject(JToken token) {
            if (token is JObject)
                return ((JObject)token).Properties().ToDictionary(p => p.Name, p => ToPlainObject(p.Value));
            if (token is JArray)
                return token.Select(ToPlainObject).ToList();
            return ((JValue)token).Value;
        }

        // Users, roles and themes

        public object Login(string username, string password, bool createPersistentCookie) {
            return ApplicationServices.Login(username, password, createPersistentCookie);
        }

        public void Logout() {
            ApplicationServices.Logout();
        }

        public string[] Roles() {
            return ApplicationServices.Roles();
        }

        public JObject Themes() {
            return ApplicationServices.Themes();
        }

        // Permalinks: a user's links are kept in ~/App_Data/permalinks/{user}.json as [{"link": .., "html": ..}].

        static string PermalinksFileName() {
            var userName = HttpContext.Current.User.Identity.Name;
            if (string.IsNullOrEmpty(userName))
                userName = "anonymous";
            // Every character other than a word character, hyphen, dot or @ becomes "_", so "a\b"
            // maps to the file "a_b.json".
            userName = Regex.Replace(userName, @"[^\w\-\.@]", "_");
            return HttpContext.Current.Server.MapPath("~/App_Data/permalinks/" + userName + ".json");
        }

        static JArray ReadPermalinks() {
            var fileName = PermalinksFileName();
            // A user with no file has an empty list.
            if (File.Exists(fileName))
                return JArray.Parse(File.ReadAllText(fileName));
            return new JArray();
        }

        /// <summary>
        /// Saves the link with its html as the user's latest; an empty html removes the link.
        /// </summary>
        public void SavePermalink(string link, string html) {
            var links = ReadPermalinks();
            // Every entry with the same link is removed; ToList lets the removal run without
            // changing the sequence being enumerated. The new entry then goes first, so the newest
            // link leads.
            foreach (var item in links.Where(l => (string)l["link"] == link).ToList())
                item.Remove();
            if (!string.IsNullOrEmpty(html))
                links.Insert(0, new JObject(new JProperty("link", link), new JProperty("html", html)));
            var fileName = PermalinksFileName();
            // Creates the folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            File.WriteAllText(fileName, links.ToString());
        }

        /// <summary>
        /// The link with its query string encoded as "?_link={base64url}"; rooted makes the URL absolute.
        /// </summary>
        public string EncodePermalink(string link, bool rooted) {
            var request = HttpContext.Current.Request;
            var result = link;
            var queryIndex = link.IndexOf('?');
            // Only the query is encoded, so "page.aspx?id=5" becomes "page.aspx?_link=" followed
            // by base64url of "id=5"; a link without "?" is left unchanged.
            if (queryIndex >= 0)
                result = link.Substring(0, queryIndex) + "?_link=" + TextUtility.ToBase64UrlEncoded(Encoding.UTF8.GetBytes(link.Substring(queryIndex + 1)));
            if (rooted) {
                // The trailing slash makes a relative link resolve under the application path
                // instead of replacing its last segment.
                var appRoot = new Uri(request.Url, request.ApplicationPath.TrimEnd('/') + "/");
                result = new Uri(appRoot, result).ToString();
            }
            return result;
        }

        public object ListAllPermalinks() {
            return ReadPermalinks();
        }

        // Surveys

        /// <summary>
        /// The survey definition ~/js/surveys/{name}.json.
        /// </summary>
        public JObject GetSurvey(string name) {
            string fileName = null;
            // A name that is not only word characters and hyphens gets the same 404 as a missing
            // file.
            if (!string.IsNullOrEmpty(name) && Regex.IsMatch(name, @"^[\w\-]+$"))
                fileName = HttpContext.Current.Server.MapPath("~/js/surveys/" + name + ".json");
            if (fileName == null || !File.Exists(fileName))
                throw new HttpException(404, string.Format("Survey '{0}' does not exist.", name));
            return JObject.Parse(File.ReadAllText(fileName));
        }
    }
}

/*
 * Turns parsed JSON request arguments into calls on DataControllerService and supports those calls
 * with a few model types. Each handler pulls named properties out of the argument object, forwards
 * them to one service method and returns that method's result as the response payload. The
 * abstract base supplies overridable defaults for allowed HTTP methods, authentication, output
 * wrapping, parsing, validation, error handling and response content type. The model region holds
 * a workflow register, which loads per-workflow file names and regex patterns plus
 * role-to-workflow mappings from site content. The register decides whether the current user may
 * reach a file, and it is cached per request in HttpContext.Items and across requests in the
 * ASP.NET cache.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using System.Xml;
using System.Xml.XPath;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelneLia.Data;
using PelneLia.Services;
using StringList = System.Collections.Generic.List<string>;

namespace PelneLia.Services
{
    /// <summary>
    /// Subclasses only have to implement HandleRequest; every other member has a default that a
    /// handler overrides when it needs different behavior, as the identity handler does for
    /// AllowedMethods and HandleException.
    /// </summary>
    public abstract class ServiceRequestHandler
    {

        public abstract object HandleRequest(DataControllerService service, JObject args);

        /// <summary>
        /// A fresh array is returned on each read, so a caller that changes it does not affect
        /// later reads; only POST is accepted unless a handler overrides this.
        /// </summary>
        public virtual string[] AllowedMethods
        {
            get
            {
                return new string[] { "POST" };
            }
        }

        public virtual bool RequiresAuthentication
        {
            get
            {
                return false;
            }
        }

        public virtual bool WrapOutput
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Sends the failure to the application-wide handler in ApplicationServicesBase.Current
        /// with the request arguments, and returns whatever that produces as the error payload.
        /// </summary>
        public virtual object HandleException(JObject args, Exception ex)
        {
            return ApplicationServicesBase.Current.HandleException(args, ex);
        }

        /// <summary>
        /// Signals a redirect by throwing, so no statement after a call to it runs; the target URL
        /// travels in the exception's RedirectUrl property.
        /// </summary>
        public static void Redirect(string redirectUrl)
        {
            throw new ServiceRequestRedirectException(redirectUrl);
        }

        public virtual void ClearHeaders()
        {
        }

        /// <summary>
        /// JObject.Parse throws a JsonReaderException on malformed text or when the root value is
        /// not a JSON object, so such input never reaches HandleRequest through this method.
        /// </summary>
        public virtual JObject Parse(string args)
        {
            return JObject.Parse(args);
        }

        public virtual object Validate(DataControllerService service, JObject args)
        {
            return null;
        }

        /// <summary>
        /// Picks the response format from the Accept header: entries are checked in the order the
        /// client sent them and the first YAML or XML type wins. For "application/xml, text/yaml"
        /// it returns "application/xml". Matching is exact, so an entry carrying parameters such as
        /// ";q=0.9", or a wildcard, falls through to JSON.
        /// </summary>
        public virtual string OutputContentType()
        {
            HttpRequest request = HttpContext.Current.Request;
            if (request.AcceptTypes != null)
            {
                foreach (string mediaType in request.AcceptTypes)
                {
                    if (mediaType == "text/yaml" || mediaType == "text/x-yaml" || mediaType == "application/x-yaml")
                    {
                        return mediaType;
                    }
                    if (mediaType == "text/xml" || mediaType == "application/xml")
                    {
                        return mediaType;
                    }
                }
            }
            return "application/json";
        }
    }

    public class GetPageServiceRequestHandler : ServiceRequestHandler
    {

        /// <summary>
        /// Controller and view names pass through ValidateName before reaching the service; if the
        /// "request" property is absent, the indexer yields null and the ToObject call throws.
        /// </summary>
        public override object HandleRequest(DataControllerService service, JObject args)
        {
            PageRequest request = args["request"].ToObject<PageRequest>();
            return service.GetPage(ControllerUtilitiesBase.ValidateName((string)(args["controller"])), ControllerUtilitiesBase.ValidateName((string)(args["view"])), request);
        }
    }

    public class GetControllerListServiceRequestHandler : ServiceRequestHandler
    {

        /// <summary>
        /// Builds the JSON array text by hand and returns it as a string, inserting a comma before
        /// every element except the first. For ["a","b"] the result is "[" + json(a) + "," +
        /// json(b) + "]", and an empty list gives "[]". The handler's runtime type is what gets
        /// passed to CreateConfigurationInstance.
        /// </summary>
        public override object HandleRequest(DataControllerService service, JObject args)
        {
            string[] controllers = args["controllers"].ToObject<string[]>();
            System.Text.StringBuilder sb = new System.Text.StringBuilder("[");
            bool first = true;
            foreach (string controller in controllers)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append(",");
                }
                ControllerConfiguration config = DataControllerBase.CreateConfigurationInstance(GetType(), controller);
                string json = config.ToJson();
                sb.Append(json);
            }
            sb.Append("]");
            return sb.ToString();
        }
    }

    public class CommitServiceRequestHandler : ServiceRequestHandler
    {

        /// <summary>
        /// A new TransactionManager is created for each request; "log" must be a JSON array,
        /// because any other token type fails the cast with an InvalidCastException.
        /// </summary>
        public override object HandleRequest(DataControllerService service, JObject args)
        {
            TransactionManager tx = new TransactionManager();
            return tx.Commit((JArray)(args["log"]));
        }
    }

    public class GetPageListServiceRequestHandler : ServiceRequestHandler
    {

        public override object HandleRequest(DataControllerService service, JObject args)
        {
            // Every page request in the batch goes to the service in a single call, and the
            // service's combined result is returned unchanged.
            PageRequest[] requests = args["requests"].ToObject<PageRequest[]>();
            return service.GetPageList(requests);
        }
    }

    public class GetListOfValuesServiceRequestHandler : ServiceRequestHandler
    {

        public override object HandleRequest(DataControllerService service, JObject args)
        {
            // Same shape as the page handler: the names are validated, and the nested "request"
            // object is deserialized into a DistinctValueRequest.
            DistinctValueRequest request = args["request"].ToObject<DistinctValueRequest>();
            return service.GetListOfValues(ControllerUtilitiesBase.ValidateName((string)(args["controller"])), ControllerUtilitiesBase.ValidateName((string)(args["view"])), request);
        }
    }

    public class ExecuteServiceRequestHandler : ServiceRequestHandler
    {

        public override object HandleRequest(DataControllerService service, JObject args)
        {
            // The action arguments sit under the "args" property, while the controller and view
            // names come from the top level of the request.
            ActionArgs innerArgs = args["args"].ToObject<ActionArgs>();
            return service.Execute(ControllerUtilitiesBase.ValidateName((string)(args["controller"])), ControllerUtilitiesBase.ValidateName((string)(args["view"])), innerArgs);
        }
    }

    public class ExecuteAndGetPageServiceRequestHandler : ServiceRequestHandler
    {

        /// <summary>
        /// Runs an action and then returns a fresh first page of the same view, so the client gets
        /// both outcomes in one round trip. Here the whole argument object is deserialized, and the
        /// controller and view names are taken from the nested action arguments. If the action
        /// reports any errors, a ViewPage holding only those errors is returned and no page is
        /// fetched.
        /// </summary>
        public override object HandleRequest(DataControllerService service, JObject args)
        {
            ExecuteViewPageArgs executeAndGetPageArgs = args.ToObject<ExecuteViewPageArgs>();
            ActionArgs executeArgs = executeAndGetPageArgs.Args;
            ActionResult executeResult = service.Execute(executeArgs.Controller, executeArgs.View, executeArgs);
            if (executeResult.Errors.Count > 0)
            {
                ViewPage errorPage = new ViewPage()
                {
                    Errors = executeResult.Errors
                };
                return errorPage;
            }
            // Requests page index 0 with the caller's page size, passes on the last command name
            // and argument, and flips the Aggregates flag into DoesNotRequireAggregates. SyncKey
            // carries the primary key values of the affected row.
            PageRequest pageRequest = new PageRequest(0, executeAndGetPageArgs.PageSize, string.Empty, null) {
                Controller = executeArgs.Controller,
                View = executeArgs.View,
                LastCommandName = executeArgs.CommandName,
                LastCommandArgument = executeArgs.CommandArgument,
                RequiresMetaData = executeAndGetPageArgs.Metadata,
                DoesNotRequireAggregates = !executeAndGetPageArgs.Aggregates,
                RequiresRowCount = executeAndGetPageArgs.RowCount,
                SyncKey = GetPrimaryKey(executeResult, executeArgs)
            };
            return service.GetPage(executeArgs.Controller, executeArgs.View, pageRequest);
        }
        
        /// <summary>
        /// Collects a value for each field marked isPrimaryKey in the controller configuration. The
        /// action result is searched first, and the action arguments are used only when the result
        /// lacked that field. Example: with keys OrderID and ProductID, result OrderID=10 and
        /// arguments OrderID=9, ProductID=5 yield [10, 5]. A key found in neither source is left
        /// out, so the array can be shorter than the key count.
        /// </summary>
        private object[] GetPrimaryKey(ActionResult result, ActionArgs args)
        {
            ControllerConfiguration config = DataControllerBase.CreateConfigurationInstance(GetType(), args.Controller);
            SortedDictionary<string, FieldValue> fields = new SortedDictionary<string, FieldValue>();
            foreach (XPathNavigator field in config.Select("/c:dataController/c:fields/c:field[@isPrimaryKey='true']"))
            {
                foreach (FieldValue answer in result.Values)
                {
                    if (answer.Name == field.GetAttribute("name", string.Empty))
                    {
                        fields[answer.Name] = answer;
                        break;
                    }
                }
                foreach (FieldValue argument in args.Values)
                {
                    if (argument.Name == field.GetAttribute("name", string.Empty) && !fields.ContainsKey(argument.Name))
                    {
                        fields[argument.Name] = argument;
                        break;
                    }
                }
            }
            // Values come out in the SortedDictionary's key order, which is alphabetical by field
            // name, not the order of the fields in the configuration.
            List<object> primaryKeyValues = new List<object>();
            foreach (FieldValue value in fields.Values)
            {
                primaryKeyValues.Add(value.Value);
            }
            return primaryKeyValues.ToArray();
        }
    }

    public class ExecuteListServiceRequestHandler : ServiceRequestHandler
    {

        public override object HandleRequest(DataControllerService service, JObject args)
        {
            ActionArgs[] requests = args["requests"].ToObject<ActionArgs[]>();
            return service.ExecuteList(requests);
        }
    }

    public class GetCompletionListServiceRequestHandler : ServiceRequestHandler
    {

        public override object HandleRequest(DataControllerService service, JObject args)
        {
            // The explicit (int) conversion throws when "count" is missing or not numeric, while
            // the string casts simply yield null.
            return service.GetCompletionList((string)(args["prefixText"]), (int)(args["count"]), (string)(args["contextKey"]));
        }
    }

    public class LoginServiceRequestHandler : ServiceRequestHandler
    {

        public override object HandleRequest(DataControllerService service, JObject args)
        {
            // Convert.ToBoolean returns false for a null reference, so a missing
            // createPersistentCookie property means a non-persistent cookie.
            return service.Login((string)(args["username"]), (string)(args["password"]), Convert.ToBoolean(args["createPersistentCookie"]));
        }
    }

    public class LogoutServiceRequestHandler : ServiceRequestHandler
    {

        public override object HandleRequest(DataControllerService service, JObject args)
        {
            service.Logout();
            return null;
        }
    }

    public class RolesServiceRequestHandler : ServiceRequestHandler
    {

        public override object HandleRequest( DataControllerService service, JObject args)
        {
            return service.Roles();
        }
    }

    public class AddonServiceRequestHandler : ServiceRequestHandler
    {

        /// <summary>
        /// Dispatches to add-ons by reflection: each registered add-on whose simple type name
        /// equals "type" has its public Invoke method called with the service, the method name and
        /// the nested "args" token. With type "All", every add-on is invoked and only the last
        /// result is returned. When nothing matches, the result is null. GetMethod returns null
        /// when no Invoke method exists, and then the call throws.
        /// </summary>
        public override object HandleRequest( DataControllerService service, JObject args)
        {
            string type = (string)(args["type"]);
            string methodName = (string)(args["method"]);
            object addonResult = null;
            foreach(var addon in ApplicationServicesBase.Addons) {
                Type addonType = addon.GetType();
                if(addonType.Name == type || type=="All") {
                    addonResult = addonType.GetMethod("Invoke").Invoke(addon, new object[] { service, methodName, args["args"]});
                    if(type != "All") {
                        break;
                    }
                }
            }
            return addonResult;
        }
    }

    public class ThemesServiceRequestHandler : ServiceRequestHandler
    {

        public override object HandleRequest(DataControllerService service, JObject args)
        {
            return service.Themes();
        }
    }

    public class SavePermalinkServiceRequestHandler : ServiceRequestHandler
    {

        public override object HandleRequest(DataControllerService service, JObject args)
        {
            // Nothing is returned, so the response payload is null.
            service.SavePermalink((string)args["link"], (string)args["html"]);
            return null;
        }

    }

    public class EncodePermalinkServiceRequestHandler : ServiceRequestHandler
    {

        public override object HandleRequest(DataControllerService service, JObject args)
        {
            // The (bool) cast throws if "rooted" is missing or null.
            return service.EncodePermalink((string)args["link"], (bool)args["rooted"]);
        }
    }

    public class ListAllPermalinksServiceRequestHandler : ServiceRequestHandler
    {

        public override object HandleRequest(DataControllerService service, JObject args)
        {
            return service.ListAllPermalinks();
        }
    }

    public class GetSurveyServiceRequestHandler : ServiceRequestHandler
    {

        public override object HandleRequest(DataControllerService service, JObject args)
        {
            return service.GetSurvey((string)(args["name"]));
        }
    }

    public class GetIdentityServiceRequestHandler : ServiceRequestHandler
    {
        /// <summary>
        /// GET is allowed as well as POST because the login round trip returns to this handler
        /// through a browser navigation to the URL built below.
        /// </summary>
        public override string[] AllowedMethods
        {
            get
            {
                return new string[] { "GET", "POST" };
            }
        }

        /// <summary>
        /// Runs in two passes. The first pass, or any request whose "force" query value is not
        /// exactly "false", signs the user out and redirects to the login page with a ReturnUrl
        /// that points back here with force=false. On that return trip the signed-in user gets a
        /// ticket, which is written into an HTML page as a script that passes it to the native
        /// host. Response.End and Redirect(url, true) both end the request with a
        /// ThreadAbortException, which HandleException below lets through to the base handler.
        /// </summary>
        public override object HandleRequest(DataControllerService service, JObject args)
        {
            MembershipUser user = Membership.GetUser();
            HttpResponse response = HttpContext.Current.Response;
            if(!ApplicationServicesBase.AuthorizationIsSupported)
            {
                // Without authorization support, only the explanatory markup is written and the
                // response ends here.
                response.Write("<h1>This app does not have a built-in security system and cannot run in native mode. Add membership support to the app.</h1>");
                response.End();
            }
            if(user == null || HttpContext.Current.Request.QueryString["force"] != "false")
            {
                FormsAuthentication.SignOut();
                // Trimming the trailing slash avoids a double slash. Example: ApplicationPath
                // "/app/" gives "/app/_invoke/getidentity?force=false", and the root "/" gives
                // "/_invoke/getidentity?force=false".
                string nextUrl = HttpContext.Current.Request.ApplicationPath.TrimEnd(new char[] { '/' }) + "/_invoke/getidentity?force=false";
                response.Redirect(string.Format("{0}?ReturnUrl={1}&_accMan=login", FormsAuthentication.LoginUrl, HttpUtility.UrlEncode(nextUrl)), true);
            }
            else
            {
                UserTicket ticket = ApplicationServicesBase.Current.CreateTicket(user, null);
                // The device id is a new GUID with its dashes removed, 32 hex characters, so each
                // identity page hands out a different id.
                ticket.Claims.Add("deviceId", Guid.NewGuid().ToString().Replace("-", string.Empty));
                ticket.Claims.Add("culture", System.Globalization.CultureInfo.CurrentUICulture.Name);
                response.Clear();
                response.Write("<html><body><script>");
                string json = JsonConvert.SerializeObject(ticket, Newtonsoft.Json.Formatting.None);
                string userAgent = HttpContext.Current.Request.UserAgent;
                // Apple hosts get the JSON inserted directly as an object literal in the posted
                // message. The other branches place it inside a single-quoted string, so it is
                // path-encoded there.
                if(userAgent.Contains("UMA-iOS") || userAgent.Contains("UMA-OSX"))
                {
                    response.Write("window.webkit.messageHandlers.invoke.postMessage({ method: 'addidentity', args: ");
                    response.Write(json);
                    response.Write("});");
                }
                else if(userAgent.Contains("UMA-W7"))
                {
                    response.Write("CefSharp.BindObjectAsync('CloudOnTime').then(function(){window.CloudOnTime.invoke('addidentity', '");
                    response.Write(HttpUtility.UrlPathEncode(json));
                    response.Write("')});");
                }
                else
                {
                    // When no host is recognized, add() is called after CefSharp binds the object
                    // if CefSharp is defined, and immediately otherwise.
                    response.Write("function add() {window.CloudOnTime.invoke('addidentity', '");
                    response.Write(HttpUtility.UrlPathEncode(json));
                    response.Write("');}if(typeof(CefSharp)!='undefined')CefSharp.BindObjectAsync('CloudOnTime').then(add);else add();");
                }
                response.Write("</script></body></html>");
                response.End();
            }
            return null;
        }

        /// <summary>
        /// The ThreadAbortException raised by Response.End or Redirect goes to the base handler.
        /// Every other exception is rethrown instead of being turned into an error payload.
        /// </summary>
        public override object HandleException(JObject args, Exception ex)
        {
            // Caused by response.End() in HandleRequest when successful
            if(ex is System.Threading.ThreadAbortException)
            {
                return base.HandleException(args, ex);
            }
            throw ex;
        }

    }

    #region Model

    /// <summary>
    /// Plain data shape for reporting an exception: its type, message and stack trace, all as
    /// strings.
    /// </summary>
    public class ServiceRequestError
    {
        public string ExceptionType { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
    }

    public class ServiceRequestRedirectException : Exception
    {
        public ServiceRequestRedirectException(string redirectUrl)
        {
            RedirectUrl = redirectUrl;
        }

        public virtual string RedirectUrl { get; set; }
    }

    /// <summary>
    /// Holds one workflow's allowed files. StaticResources is keyed by lower-cased name with the
    /// original casing as the value, and DynamicResources holds case-insensitive patterns.
    /// </summary>
    public class WorkflowResources
    {
        private SortedDictionary<string, string> _staticResources;

        private List<System.Text.RegularExpressions.Regex> _dynamicResources;

        public WorkflowResources()
        {
            _staticResources = new SortedDictionary<string, string>();
            _dynamicResources = new List<System.Text.RegularExpressions.Regex>();
        }

        public SortedDictionary<string, string> StaticResources
        {
            get { return _staticResources; }
            set { _staticResources = value; }
        }

        public List<System.Text.RegularExpressions.Regex> DynamicResources
        {
            get { return _dynamicResources; }
            set { _dynamicResources = value; }
        }
    }

    public class WorkflowRegisterBase
    {
        private SortedDictionary<string, WorkflowResources> _resources;

        private SortedDictionary<string, List<string>> _roleRegister;

        /// <summary>
        /// RegisterBuiltinWorkflowResources runs first, so built-in entries exist before site
        /// content is merged in; as a virtual call from a constructor, an override runs before any
        /// derived constructor body. Each non-empty file under sys/workflows becomes a workflow
        /// named by its PhysicalName. Each line in it is either a "regex " pattern or a static file
        /// name.
        /// </summary>
        public WorkflowRegisterBase()
        {
            _resources = new SortedDictionary<string, WorkflowResources>();
            RegisterBuiltinWorkflowResources();
            foreach (SiteContentFile file in ApplicationServicesBase.Current.ReadSiteContent("sys/workflows%", "%"))
            {
                string text = file.Text;
                if (!String.IsNullOrEmpty(text))
                {
                    WorkflowResources resources = null;
                    if (!Resources.TryGetValue(file.PhysicalName, out resources))
                    {
                        resources = new WorkflowResources();
                        Resources[file.PhysicalName] = resources;
                    }
                    // Splitting is only on '\n'; the Trim calls remove the '\r' of CRLF files, and
                    // blank lines are skipped.
                    foreach (string line in text.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string resource = line.Trim();
                        if (!String.IsNullOrEmpty(resource))
                        {
                            if (line.StartsWith("regex "))
                            {
                                // Substring(6) drops the six-character "regex " prefix. Example:
                                // "regex ^img/.*\.png$" yields the pattern "^img/.*\.png$".
                                string pattern = line.Substring(6).Trim();
                                if (!String.IsNullOrEmpty(pattern))
                                {
                                    try
                                    {
                                        // A pattern that fails to compile is dropped silently, so
                                        // one bad line does not stop the rest of the file from
                                        // loading.
                                        resources.DynamicResources.Add(new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                            else
                            {
                                // The key is lower-cased so that IsMatch, which lower-cases its
                                // input, matches regardless of case; a repeated name overwrites
                                // the same entry.
                                resources.StaticResources[resource.ToLower()] = resource;
                            }
                        }
                    }
                }
            }
            // Each file under sys/register/roles names a role, or "?" or "*", by its PhysicalName
            // and lists workflow names separated by newlines or commas. Duplicates are kept here
            // and removed later in UserWorkflows.
            _roleRegister = new SortedDictionary<string, List<string>>();
            foreach (SiteContentFile file in ApplicationServicesBase.Current.ReadSiteContent("sys/register/roles%", "%"))
            {
                string text = file.Text;
                if (!String.IsNullOrEmpty(text))
                {
                    List<string> workflowNames = null;
                    if (!RoleRegister.TryGetValue(file.PhysicalName, out workflowNames))
                    {
                        workflowNames = new List<string>();
                        RoleRegister[file.PhysicalName] = workflowNames;
                    }
                    foreach (string line in text.Split(new char[] { '\n', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string workflowName = line.Trim();
                        if (!String.IsNullOrEmpty(workflowName))
                        {
                            workflowNames.Add(workflowName);
                        }
                    }
                }
            }
        }

        public SortedDictionary<string, WorkflowResources> Resources
        {
            get { return _resources; }
            set { _resources = value; }
        }

        public SortedDictionary<string, List<string>> RoleRegister
        {
            get { return _roleRegister; }
            set { _roleRegister = value; }
        }

        /// <summary>
        /// Works out the current user's workflow names once per request and caches them in
        /// HttpContext.Items. It starts with the user's own files under sys/register/users, then
        /// adds workflows mapped to "?" for anonymous users, to "*" for any signed-in user, or to
        /// any role the user is in. Names keep the order they were first seen and appear only once.
        /// </summary>
        public List<string> UserWorkflows
        {
            get
            {
                List<string> workflows = (List<string>)HttpContext.Current.Items["WorkflowRegister_UserWorkflows"];
                if (workflows == null)
                {
                    workflows = new List<string>();
                    IIdentity user = HttpContext.Current.User.Identity;
                    if (user.IsAuthenticated)
                    {
                        foreach (SiteContentFile file in ApplicationServicesBase.Current.ReadSiteContent("sys/register/users%", user.Name))
                        {
                            string text = file.Text;
                            if (!String.IsNullOrEmpty(text))
                            {
                                foreach (string line in text.Split(new char[] { '\n', ',' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    string workflow = line.Trim();
                                    if (!String.IsNullOrEmpty(workflow))
                                    {
                                        if (!workflows.Contains(workflow))
                                        {
                                            workflows.Add(workflow);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    bool authenticated = HttpContext.Current.User.Identity.IsAuthenticated;
                    foreach (string key in RoleRegister.Keys)
                    {
                        if ((key == "?" && !authenticated) || (key == "*" && authenticated) || DataControllerBase.UserIsInRole(key))
                        {
                            foreach(string workflow in RoleRegister[key])
                            {
                                if (!workflows.Contains(workflow))
                                {
                                    workflows.Add(workflow);
                                }
                            }
                        }
                    }
                    HttpContext.Current.Items["WorkflowRegister_UserWorkflows"] = workflows;
                }
                return workflows;
            }
        }

        /// <summary>
        /// True once any workflow entry exists, even one whose file contained only blank lines.
        /// </summary>
        public bool Enabled
        {
            get { return _resources.Count > 0; }
        }

        /// <summary>
        /// False when site content is disabled or the WorkflowRegister feature is unsupported, so
        /// GetCurrent returns null; this getter can build and cache a register as a side effect.
        /// </summary>
        public static bool IsEnabled
        {
            get
            {
                if (!ApplicationServicesBase.IsSiteContentEnabled)
                {
                    return false;
                }
                WorkflowRegister register = GetCurrent();
                return (register != null && register.Enabled);
            }
        }

        /// <summary>
        /// Lifetime in seconds of the absolute cache expiry that GetCurrent sets.
        /// </summary>
        public virtual int CacheDuration
        {
            get { return 30; } // 30 seconds
        }

        /// <summary>
        /// Empty hook that the constructor calls before reading site content; an override can fill
        /// Resources with built-in workflows.
        /// </summary>
        protected virtual void RegisterBuiltinWorkflowResources()
        {
        }

        /// <summary>
        /// Returns false when site content is off, the register is unavailable or empty, or the
        /// file lies under sys/workflows or sys/register, because GetCurrent returns null for those
        /// paths. Otherwise it defers to IsMatch.
        /// </summary>
        public static bool Allows(string fileName)
        {
            if (!ApplicationServicesBase.IsSiteContentEnabled)
            {
                return false;
            }
            WorkflowRegister register = GetCurrent(fileName);
            if (register==null || !register.Enabled)
            {
                return false;
            }
            return register.IsMatch(fileName);
        }

        /// <summary>
        /// Joins the folder and file name with "/". Example: "docs" and "a.pdf" give "docs/a.pdf",
        /// and an empty or null folder gives just "a.pdf".
        /// </summary>
        public bool IsMatch(string physicalPath, string physicalName)
        {
            string relativePath = physicalPath;
            if (String.IsNullOrEmpty(relativePath))
            {
                relativePath = physicalName;
            }
            else
            {
                relativePath = relativePath + "/" + physicalName;
            }
            return IsMatch(relativePath);
        }

        /// <summary>
        /// Checks each of the user's workflows in turn, testing static names before patterns, and
        /// returns on the first hit. Workflow names with no loaded resources are skipped.
        /// </summary>
        public bool IsMatch(string fileName)
        {
            fileName = fileName.ToLower();
            foreach (string workflowName in UserWorkflows)
            {
                WorkflowResources resources = null;
                if (Resources.TryGetValue(workflowName, out resources))
                {
                    if (resources.StaticResources.ContainsKey(fileName))
                    {
                        return true;
                    }
                    foreach (System.Text.RegularExpressions.Regex regex in resources.DynamicResources)
                    {
                        if (regex.IsMatch(fileName))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public static WorkflowRegister GetCurrent()
        {
            return GetCurrent(null);
        }

        /// <summary>
        /// Lookup goes to the request's Items, then to the application cache, then builds a new
        /// register, which reads all register files from site content. The result is stored in
        /// Items so the rest of the request reuses one instance.
        /// </summary>
        public static WorkflowRegister GetCurrent(string relativePath)
        {
            if (ApplicationServicesBase.Create().Supports(ApplicationFeature.WorkflowRegister))
            {
                if (relativePath != null)
                {
                    if (relativePath.StartsWith("sys/workflows") || relativePath.StartsWith("sys/register"))
                    {
                        return null;
                    }
                }
                string key = "WorkflowRegister_Current";
                HttpContext context = HttpContext.Current;
                WorkflowRegister register = (WorkflowRegister)context.Items[key];
                if (register == null)
                {
                    register = (WorkflowRegister)context.Cache[key];
                    if (register == null)
                    {
                        register = new WorkflowRegister();
                        // The absolute expiry makes the register reload about every CacheDuration
                        // seconds. If another request has already stored an entry under this key,
                        // Cache.Add keeps that entry, and this request still uses the instance it
                        // built.
                        context.Cache.Add(key, register, null, DateTime.Now.AddSeconds(register.CacheDuration), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.AboveNormal, null);
                    }
                    context.Items[key] = register;
                }
                return register;
            }
            else
            {
                return null;
            }
        }
    }

    /// <summary>
    /// GetCurrent constructs and caches instances of this type; it adds nothing to the base.
    /// </summary>
    public class WorkflowRegister : WorkflowRegisterBase
    { 
    }

    #endregion
}

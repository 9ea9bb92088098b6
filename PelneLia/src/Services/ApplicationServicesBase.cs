/*
 * Holds the web app's application-wide services: static registries of request handlers and
 * add-ons, global.asax event hooks, sign-in through forms authentication and the configured
 * membership and role providers, client settings from ~/touch-settings.json, and stylesheet
 * helpers. Instances are made per request through Current, which caches one in HttpContext.Items,
 * while the static fields and cached settings are shared by all requests. Start records the
 * assembly version and then calls Initialize; Stop clears both registries. ThemeStylesheetHandler
 * uses CompressOutput to send compiled theme CSS.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Configuration;
using System.Web.Routing;
using System.Web.Security;
using System.Web.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelneLia.Data;

namespace PelneLia.Services {
	public class ApplicationServicesBase {

		/// <summary>
		/// Shared by all requests; Stop empties it along with RequestHandlers.
		/// </summary>
		public static List<object> Addons = new List<object>();

		/// <summary>
		/// Keys ignore case, so "GetPage" and "getpage" are one key; Add rejects an existing key,
		/// so a second RegisterServices without Stop in between throws.
		/// </summary>
		public static SortedDictionary<string, ServiceRequestHandler> RequestHandlers =
			new SortedDictionary<string, ServiceRequestHandler>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Filled on the first read of DefaultSettings and then shared by every request.
		/// </summary>
		static JObject _defaultSettings;

		/// <summary>
		/// Null until AuthorizationIsSupported first reads web.config; the answer is cached after
		/// that.
		/// </summary>
		static bool? _authorizationIsSupported;

		public static ApplicationServicesBase Create() {
			// Returns the derived ApplicationServices, so virtual members resolve to any overrides
			// it has.
			return new ApplicationServices();
		}

		public static ApplicationServicesBase Current {
			get {
				var context = HttpContext.Current;
				// One instance per request: the first read stores it in HttpContext.Items, and
				// later reads in the same request reuse it.
				var services = (ApplicationServicesBase)context.Items["ApplicationServices_Current"];
				if (services == null) {
					services = Create();
					context.Items["ApplicationServices_Current"] = services;
				}
				return services;
			}
		}

		// Application and session events of global.asax

		public static void Start() {
			// DefaultSettings and AppResourceManager read this version, and DefaultSettings caches
			// it on first use.
			ApplicationServices.Version = typeof(ApplicationServices).Assembly.GetName().Version.ToString();
			ApplicationServices.Initialize();
		}

		public static void Stop() {
			RequestHandlers.Clear();
			Addons.Clear();
		}

		/// <summary>
		/// An unhandled error of a service request (/_invoke/..., /v2/...) is answered as ServiceRequestError JSON.
		/// Other requests keep the runtime's error page.
		/// </summary>
		public static void Error() {
			var context = HttpContext.Current;
			if (!IsServiceRequest(context.Request))
				return;
			var ex = context.Server.GetLastError();
			// Clearing the error stops the runtime from showing its own error page, and the
			// cleared response leaves only the JSON in the body.
			context.Server.ClearError();
			var response = context.Response;
			response.Clear();
			// An HttpException keeps its own status, e.g. 404 for a missing page; any other error
			// becomes 500.
			response.StatusCode = ex is HttpException ? ((HttpException)ex).GetHttpCode() : 500;
			response.ContentType = "application/json";
			response.Write(JsonConvert.SerializeObject(Current.HandleException(null, ex)));
		}

		public static void SessionStart() {
			// the app keeps no state of its own per session
		}

		public static void SessionStop() {
			// the app keeps no state of its own per session
		}

		/// <summary>
		/// Matches app-relative paths whose first segment is exactly _invoke or v2, e.g. ~/v2/data
		/// or ~/_invoke, but not ~/v2x.
		/// </summary>
		static Regex _serviceRequestRegex = new Regex(@"^~/(_invoke|v2)(/|$)", RegexOptions.IgnoreCase);

		static bool IsServiceRequest(HttpRequest request) {
			return _serviceRequestRegex.IsMatch(request.AppRelativeCurrentExecutionFilePath);
		}

		// Services and routes

		public virtual void RegisterServices() {
			RequestHandlers.Add("getpage", new GetPageServiceRequestHandler());
			RequestHandlers.Add("getpagelist", new GetPageListServiceRequestHandler());
			RequestHandlers.Add("getlistofvalues", new GetListOfValuesServiceRequestHandler());
			RequestHandlers.Add("execute", new ExecuteServiceRequestHandler());
			RequestHandlers.Add("executelist", new ExecuteListServiceRequestHandler());
			RequestHandlers.Add("executeandgetpage", new ExecuteAndGetPageServiceRequestHandler());
			RequestHandlers.Add("getcontrollerlist", new GetControllerListServiceRequestHandler());
			RequestHandlers.Add("commit", new CommitServiceRequestHandler());
			RequestHandlers.Add("getcompletionlist", new GetCompletionListServiceRequestHandler());
			RequestHandlers.Add("login", new LoginServiceRequestHandler());
			RequestHandlers.Add("logout", new LogoutServiceRequestHandler());
			RequestHandlers.Add("roles", new RolesServiceRequestHandler());
			RequestHandlers.Add("themes", new ThemesServiceRequestHandler());
			RequestHandlers.Add("addon", new AddonServiceRequestHandler());
			RequestHandlers.Add("savepermalink", new SavePermalinkServiceRequestHandler());
			RequestHandlers.Add("encodepermalink", new EncodePermalinkServiceRequestHandler());
			RequestHandlers.Add("listallpermalinks", new ListAllPermalinksServiceRequestHandler());
			RequestHandlers.Add("getsurvey", new GetSurveyServiceRequestHandler());
			RequestHandlers.Add("getidentity", new GetIdentityServiceRequestHandler());
			var routes = RouteTable.Routes;
			var service = new DataControllerService();
			// The same service object answers both the _invoke and the v2 routes.
			GenericRoute.Map(routes, service, "_invoke/{methodName}");
			GenericRoute.Map(routes, service, "v2/{*path}");
			GenericRoute.Map(routes, new Handlers.Theme(), "appservices/theme");
			GenericRoute.Map(routes, new ThemeStylesheetHandler(), "appservices/touch-theme.{theme}.{accent}.css");
			GenericRoute.Map(routes, new PlaceholderHandler(), "placeholder/{*size}");
		}

		public virtual bool Supports(ApplicationFeature feature) {
			return false;
		}

		public virtual ServiceRequestError HandleException(JObject args, Exception ex) {
			// Unwraps reflection and page wrapper exceptions so the client sees the inner cause;
			// e.g. a TargetInvocationException around an InvalidOperationException reports the
			// inner type and message.
			while ((ex is TargetInvocationException || ex is HttpUnhandledException) && ex.InnerException != null)
				ex = ex.InnerException;
			return new ServiceRequestError() {
				ExceptionType = ex.GetType().ToString(),
				Message = ex.Message,
				StackTrace = ex.StackTrace
			};
		}

		// Users and roles (the membership and role providers of web.config)

		/// <summary>
		/// True when web.config names a membership provider of its own (not the machine-wide SQL one).
		/// </summary>
		public static bool AuthorizationIsSupported {
			get {
				if (!_authorizationIsSupported.HasValue) {
					var section = (MembershipSection)WebConfigurationManager.GetSection("system.web/membership");
					// The platform's machine-wide default provider name counts as unsupported, and
					// the named provider must also be loaded into Membership.Providers.
					_authorizationIsSupported = section != null && !string.IsNullOrEmpty(section.DefaultProvider) &&
						section.DefaultProvider != "AspNetSqlMembershipProvider" && Membership.Providers[section.DefaultProvider] != null;
				}
				return _authorizationIsSupported.Value;
			}
		}

		public virtual UserTicket CreateTicket(MembershipUser user, string token) {
			if (string.IsNullOrEmpty(token)) {
				// With no token given, a new non-persistent forms ticket lasting the configured
				// forms timeout is encrypted into the token; ValidateToken decrypts the same
				// format.
				var ticket = new FormsAuthenticationTicket(user.UserName, false, (int)FormsAuthentication.Timeout.TotalMinutes);
				token = FormsAuthentication.Encrypt(ticket);
			}
			return new UserTicket() {
				UserName = user.UserName,
				Email = user.Email,
				AccessToken = token
			};
		}

		public virtual object AuthenticateUser(string username, string password, bool createPersistentCookie) {
			// A failed sign-in returns false instead of a ticket, so callers must check the
			// result's type.
			if (!Membership.ValidateUser(username, password))
				return false;
			FormsAuthentication.SetAuthCookie(username, createPersistentCookie);
			return CreateTicket(Membership.GetUser(username), null);
		}

		public virtual void UserLogout() {
			FormsAuthentication.SignOut();
		}

		public virtual string[] UserRoles() {
			var user = HttpContext.Current.User;
			// An anonymous request, or disabled roles, yields an empty array, not null.
			if (!System.Web.Security.Roles.Enabled || user == null || !user.Identity.IsAuthenticated)
				return new string[0];
			return System.Web.Security.Roles.GetRolesForUser(user.Identity.Name);
		}

		/// <summary>
		/// The themes and accents of ~/css/themes (touch-theme.{Name}.json, touch-accent.{Name}.json).
		/// </summary>
		public virtual JObject UserThemes() {
			var path = HttpContext.Current.Server.MapPath("~/css/themes");
			var themes = new JArray();
			var accents = new JArray();
			if (Directory.Exists(path)) {
				foreach (var f in Directory.GetFiles(path, "touch-theme.*.json").OrderBy(f => f))
					themes.Add(Path.GetFileNameWithoutExtension(f).Substring("touch-theme.".Length));
				foreach (var f in Directory.GetFiles(path, "touch-accent.*.json").OrderBy(f => f))
					accents.Add(Path.GetFileNameWithoutExtension(f).Substring("touch-accent.".Length));
			}
			var result = new JObject();
			result["themes"] = themes;
			result["accents"] = accents;
			return result;
		}

		public virtual bool ValidateRESTfulApiKey(HttpApplication app) {
			// no API keys are configured in this app
			return false;
		}

		/// <summary>
		/// Accepts the access token of a ticket (CreateTicket) and signs its user in for the request.
		/// </summary>
		public virtual bool ValidateToken(string accessToken) {
			FormsAuthenticationTicket ticket = null;
			try {
				ticket = FormsAuthentication.Decrypt(accessToken);
			}
			catch (Exception) { }
			if (ticket == null || ticket.Expired)
				return false;
			var roles = System.Web.Security.Roles.Enabled ? System.Web.Security.Roles.GetRolesForUser(ticket.Name) : new string[0];
			// Replaces the request's user, so later role checks in this request use the ticket's
			// name and the roles read here.
			HttpContext.Current.User = new System.Security.Principal.GenericPrincipal(new FormsIdentity(ticket), roles);
			return true;
		}

		public virtual SortedDictionary<string, string> CorsConfiguration(HttpRequest request) {
			return new SortedDictionary<string, string>();
		}

		// Clients, pages and cookies

		static Regex _touchClientRegex = new Regex(@"Mobile|Android|iPhone|iPad|iPod|Touch", RegexOptions.IgnoreCase);

		/// <summary>
		/// True when the request comes from a mobile or touch browser.
		/// </summary>
		public static bool IsTouchClient {
			get {
				var userAgent = HttpContext.Current.Request.UserAgent;
				// A missing user agent counts as not touch; a match anywhere in the string counts,
				// e.g. "Android" inside a longer agent.
				return !string.IsNullOrEmpty(userAgent) && _touchClientRegex.IsMatch(userAgent);
			}
		}

		public virtual JObject UserSettings(Page p) {
			// DeepClone keeps per-user changes out of the cached settings that all requests share.
			var json = (JObject)DefaultSettings.DeepClone();
			json["appStudio"] = ApplicationServices.ThisIsAppStudio;
			var user = p.User;
			if (user != null && user.Identity.IsAuthenticated)
				json["userName"] = user.Identity.Name;
			return json;
		}

		/// <summary>
		/// The body of the page ~/pages/{name}.html that the request names, when the file exists.
		/// </summary>
		public virtual void LoadContent(HttpRequest request, HttpResponse response, SortedDictionary<string, string> content) {
			// Only the last segment of the request path is used, so /app/sub/about maps to
			// ~/pages/about.html; a missing file leaves content unchanged.
			var fileName = request.MapPath("~/pages/" + Path.GetFileName(request.Path) + ".html");
			if (File.Exists(fileName))
				content["body"] = File.ReadAllText(fileName);
		}

		public virtual string UserHomePageUrl() {
			return HttpContext.Current.Request.ApplicationPath;
		}

		public virtual void SendCookie(HttpCookie cookie, bool append) {
			var response = HttpContext.Current.Response;
			if (append)
				response.AppendCookie(cookie);
			else
				response.SetCookie(cookie);
		}

		// Site content: this app has no site content controller.

		public virtual string GetSiteContentControllerName() {
			return null;
		}

		public static bool IsSiteContentEnabled {
			get {
				// Because the base GetSiteContentControllerName returns null, this is false unless
				// the method is overridden.
				return !string.IsNullOrEmpty(Current.GetSiteContentControllerName());
			}
		}

		public virtual List<SiteContentFile> ReadSiteContent(string relativePath, string fileName) {
			return new List<SiteContentFile>();
		}

		// Settings: ~/touch-settings.json with "server.version"

		public virtual JObject DefaultSettings {
			get {
				if (_defaultSettings == null) {
					var settings = new JObject();
					var fileName = HttpContext.Current.Server.MapPath("~/touch-settings.json");
					// A missing file starts from an empty object; the server object is created
					// when absent, and server.version is set to the running version each time the
					// settings are built.
					if (File.Exists(fileName))
						settings = JObject.Parse(File.ReadAllText(fileName));
					var server = settings["server"] as JObject;
					if (server == null) {
						server = new JObject();
						settings["server"] = server;
					}
					server["version"] = ApplicationServices.Version;
					// The file is read once; Stop does not reset this cache, so later edits to the
					// file are not seen.
					_defaultSettings = settings;
				}
				return _defaultSettings;
			}
		}

		/// <summary>
		/// The value at the dotted path of the settings, null when missing.
		/// </summary>
		public static object SettingsProperty(string selector) {
			var t = TryGetJsonProperty(Current.DefaultSettings, selector);
			var v = t as JValue;
			// A primitive comes back as its plain value, e.g. "server.version" gives a string;
			// objects and arrays come back as JToken.
			if (v != null)
				return v.Value;
			return t;
		}

		public static object Settings(string selector) {
			return SettingsProperty(selector);
		}

		public static JToken TryGetJsonProperty(JObject json, string selector) {
			JToken t = json;
			foreach (var name in selector.Split('.')) {
				var o = t as JObject;
				// A step into anything but an object ends the walk with null, e.g.
				// "server.version.x" stops at the string; a missing last name also gives null.
				if (o == null)
					return null;
				t = o[name];
			}
			return t;
		}

		// Stylesheets

		public static bool EnableMinifiedCss {
			get {
				return !HttpContext.Current.IsDebuggingEnabled;
			}
		}

		/// <summary>
		/// url(...) of a stylesheet with a relative address (not rooted, data: or http:).
		/// </summary>
		public static Regex CssUrlRegex = new Regex(@"url\s*\(\s*(?'Quote'[""']?)(?!data:|https?:|/|#)(?'Name'[^'""\)\?#]+)(?'Symbol'[^'""\)]*)\k'Quote'\s*\)", RegexOptions.IgnoreCase);

		/// <summary>
		/// Resolves an address of the template ~/css/daf/touch-theme.css from the application root,
		/// since the generated stylesheet is served at another URL.
		/// </summary>
		public static string DoReplaceCssUrl(Match m) {
			// Example: url('../img/a.png?x#y') gives Name ../img/a.png and Symbol ?x#y, which
			// combine under ~/css/daf/ to /css/img/a.png for an app at the site root; the original
			// quote is kept.
			var url = VirtualPathUtility.ToAbsolute(VirtualPathUtility.Combine("~/css/daf/", m.Groups["Name"].Value));
			var quote = m.Groups["Quote"].Value;
			return "url(" + quote + url + m.Groups["Symbol"].Value + quote + ")";
		}

		public static void CompressOutput(HttpContext context, string output) {
			var response = context.Response;
			var acceptEncoding = context.Request.Headers["Accept-Encoding"];
			// Gzip is chosen by a substring test on Accept-Encoding; the filter wraps the response
			// stream, so the Write below is compressed on its way out.
			if (!string.IsNullOrEmpty(acceptEncoding) && acceptEncoding.Contains("gzip")) {
				response.Filter = new GZipStream(response.Filter, CompressionMode.Compress);
				response.AppendHeader("Content-Encoding", "gzip");
			}
			response.Write(output);
		}
	}

	/// <summary>
	/// Answers /appservices/touch-theme.{theme}.{accent}.css with StylesheetGenerator.Compile (cached per URL).
	/// </summary>
	public class ThemeStylesheetHandler : IHttpHandler {

		public bool IsReusable {
			get {
				// One instance may serve many requests, since the handler keeps no per-request
				// state.
				return true;
			}
		}

		public void ProcessRequest(HttpContext context) {
			// Only the last path segment, e.g. touch-theme.Light.Blue.css, is passed to the
			// compiler.
			var css = StylesheetGenerator.Compile(Path.GetFileName(context.Request.Path));
			context.Response.ContentType = "text/css";
			ApplicationServicesBase.CompressOutput(context, css);
		}
	}
}

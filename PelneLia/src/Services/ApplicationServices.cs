/*
 * Application-wide services for a web app: static helpers resolve types against a custom code
 * assembly, start the app and its add-ons, pass login, logout, role, theme and cookie calls to the
 * instance from Create(), and read and write the studio config file. Initialize must run first,
 * because it sets CustomCodeAssemblyName, which StringToType then uses. Instance overrides add
 * request handlers, add an environment block and install token to user settings, answer CORS
 * checks only for same-host or loopback origins, and sign local unforwarded requests in as a
 * Developer.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Collections.Generic;
using System.Configuration;
using System.Resources;
using System.Reflection;
using System.Web;
using System.Web.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Principal;
using Newtonsoft.Json.Linq;
using PelneLia.Data;
using PelneLia.Rules;
using PelneLia.VelsaLia;
using System.Web.UI;
using System.Web.Configuration;
using System.Linq;
using System.Linq.Expressions;

namespace PelneLia.Services {
	public class ApplicationServices : EnterpriseApplicationServices {
		/// <summary>
		/// The value starts with "_noauth" when authorization is not supported, then adds the first
		/// path segment if it begins with an underscore; for example "/_mobile/page" gives
		/// "_noauth_mobile" without authorization, and "/pages/home" gives an empty string with it.
		/// </summary>
		public static string CombinedResourceType {
			get {
				var e = string.Empty;
				if (!ApplicationServicesBase.AuthorizationIsSupported) e += "_noauth";
				var match = Regex.Match(HttpContext.Current.Request.Url.LocalPath, @"^\/(_\w+)");
				if (match.Success) e += match.Groups[1].Value;
				return e;
			}
		}

		public static string HomePageUrl {
			get {
				return Create().UserHomePageUrl();
			}
		}

		public static string ValidationKey {
			get {
				string key = ConfigurationManager.AppSettings["MembershipProviderValidationKey"];
				// A missing setting, or one containing "AutoGenerate", falls back to a fixed key
				// string.
				if (string.IsNullOrEmpty(key) || key.Contains("AutoGenerate")) {
					key = "YOUR_VALIDATION_KEY";
				}
				return key;
			}
		}

		/// <summary>
		/// Initialize sets this to the full name of the assembly searched first for custom types;
		/// it is null until then.
		/// </summary>
		public static string CustomCodeAssemblyName = null;

		public static string Version;
		public static string HostVersion;
		/// <summary>
		/// The value is kept in HttpContext.Items, so it lasts only for the current request and
		/// reads as null until set.
		/// </summary>
		public static JObject AppState {
			get {
				return (JObject)HttpContext.Current.Items["AppState"];
			}
			set {
				HttpContext.Current.Items["AppState"] = value;
			}
		}

		public static bool ThisIsAppStudio {
			get {
				string path = HttpContext.Current.Request.Url.LocalPath;
				return path.EndsWith("/_appstudio") || path.StartsWith("/studio.all.");
			}
		}

		/// <summary>
		/// The name qualified with the custom assembly is tried first, so types in that assembly
		/// win; otherwise the bare name is tried, and null comes back if neither resolves.
		/// </summary>
		public static Type StringToType(string typeName) {
			string customTypeName = typeName;
			if (!string.IsNullOrEmpty(CustomCodeAssemblyName))
				customTypeName += "," + CustomCodeAssemblyName;
			var type = Type.GetType(customTypeName);
			if (type == null)
				type = Type.GetType(typeName);
			return type;
		}

		public static object CreateInstance(string typeName) {
			// Activator.CreateInstance throws when StringToType returns null, so the name must
			// resolve.
			return Activator.CreateInstance(StringToType(typeName));
		}

		public static void Initialize() {
			string appFrameworkConfigTypeName = null;

			Assembly customAssembly = typeof(PelneLia.Services.ApplicationServices).Assembly;
			// For an assembly named FreeTrial, the first loaded assembly whose name starts with
			// App_Code is used instead, if there is one.
			if (customAssembly.GetName().Name == "FreeTrial") {
				foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
					if (asm.FullName.StartsWith("App_Code")) {
						customAssembly = asm;
						break;
					}
				}
			}
			CustomCodeAssemblyName = customAssembly.FullName;
			// The first type named AppFrameworkConfig supplies the name; if there is none, it
			// stays null.
			foreach (var t in customAssembly.GetTypes()) {
				if (t.Name == "AppFrameworkConfig") {
					appFrameworkConfigTypeName = t.FullName;
					break;
				}
			}
			// The config object's public Initialize method is called through reflection with no
			// arguments.
			var o = CreateInstance(appFrameworkConfigTypeName);
			if (o != null)
				o.GetType().InvokeMember("Initialize", BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.Public, null, o, null);

			// add known addons

			foreach (var addon in new string[] { "AppBuilder", "AssistantUI", "ContentMaker", "OfflineSync", "Survey" }) {
				// Each add-on is looked up as VelsaLia.Addons.<name> in assembly addon.<name>; a
				// missing add-on or a throwing constructor is skipped so startup goes on.
				try {
					var addonType = Type.GetType(string.Format("VelsaLia.Addons.{0},addon.{0}", addon));
					if (addonType != null) {
						ApplicationServicesBase.Addons.Add(Activator.CreateInstance(addonType));
					}
				}
				catch (Exception) { }
			}

			// Services are registered last, after the config and add-ons are in place.
			Create().RegisterServices();
		}

		public static object Login(string username, string password, bool createPersistentCookie) {
			return Create().AuthenticateUser(username, password, createPersistentCookie);
		}

		public static void Logout() {
			Create().UserLogout();
		}

		public static bool AllowUI(string userName) {
			// An empty ui.roles setting lets every user in.
			var uiRoles = Convert.ToString(SettingsProperty("ui.roles"));
			if (string.IsNullOrEmpty(uiRoles)) {
				return true;
			}

			// A .oauth2 cookie that ValidateToken accepts also grants the UI, before any role
			// check.
			var oauth2 = HttpContext.Current.Request.Cookies[".oauth2"];
			if (oauth2 != null && Create().ValidateToken(oauth2.Value)) {
				return true;
			}

			// ui.roles is a comma list with spaces around commas ignored; "Admin , Sales" admits a
			// user in role sales, because the comparison ignores case.
			return System.Web.Security.Roles.GetRolesForUser(userName).Intersect(Regex.Split(uiRoles, @"\s*,\s*"), StringComparer.CurrentCultureIgnoreCase).Count() > 0;
		}

		public static string[] Roles() {
			return Create().UserRoles();
		}

		public static JObject Themes() {
			return Create().UserThemes();
		}

		public static string OAuthGetAuthorizationUrl(string provider) {
			return OAuthGetAuthorizationUrl(provider, null);
		}

		public static string OAuthGetAuthorizationUrl(string provider, string state) {
			return null;
		}

		// Cookie Management

		public static HttpCookie CreateCookie(string name, string value) {
			return CreateCookie(name, value, null);
		}

		/// <summary>
		/// The path is the application path, so the browser sends the cookie only to this
		/// application; with no expiry it stays a session cookie.
		/// </summary>
		public static HttpCookie CreateCookie(string name, string value, DateTime? expires) {
			HttpCookie c = new HttpCookie(name, value) {
				Path = HttpContext.Current.Request.ApplicationPath
			};
			if (expires.HasValue) {
				c.Expires = expires.Value;
			}
			return c;
		}

		public static void SetCookie(string name, string value) {
			SetCookie(name, value, null);
		}

		public static void SetCookie(string name, string value, DateTime? expires) {
			SetCookie(CreateCookie(name, value, expires));
		}

		/// <summary>
		/// SetCookie passes false to SendCookie and AppendCookie passes true.
		/// </summary>
		public static void SetCookie(HttpCookie cookie) {
			Create().SendCookie(cookie, false);
		}

		public static void AppendCookie(HttpCookie cookie) {
			Create().SendCookie(cookie, true);
		}

		static Regex _systemControllerRegex = new Regex(@"^(aspnet_\w+|MyProfile)$", RegexOptions.IgnoreCase);
		public virtual bool IsSystemController(string controller) {
			// A null or empty name is never a system controller; the site content controller also
			// counts, ignoring case.
			return !string.IsNullOrEmpty(controller) && (controller.Equals(GetSiteContentControllerName(), StringComparison.OrdinalIgnoreCase) || _systemControllerRegex.IsMatch(controller));
		}

		public static void SendInstallerAction(string action) {
			SendInstallerAction(action, null);
		}

		public static void SendInstallerAction(string action, JObject args) {
			// Any failure while loading or saving is swallowed, so callers never see it.
			try {
				JObject json = LoadStudioConfig();
				json["action"] = action;
				if (args != null) {
					json["args"] = args;
				}
				SaveStudioConfig(json);
			}
			catch (Exception) { }
		}

		public static JObject LoadStudioConfig() {
			string fileName = ProductRegistrationBusinessRules.StudioFileName;
			// A missing file gives an empty object, so callers can add keys without checking for
			// null.
			if (File.Exists(fileName)) {
				return TextUtility.ParseYamlOrJson(File.ReadAllText(fileName));
			}
			return new JObject();
		}

		public static void SaveStudioConfig(JObject config) {
			string fileName = ProductRegistrationBusinessRules.StudioFileName;
			// The whole file is overwritten as JSON, even if it was read as YAML.
			File.WriteAllText(fileName, config.ToString());
		}

		public override JObject UserSettings(Page p) {
			var json = base.UserSettings(p);
			// The base appStudio entry is dropped; the environment object gets values only when
			// the studio config has builderVersion.
			json.Remove("appStudio");
			var env = new JObject();
			json["environment"] = env;
			try {
				var studioConfig = LoadStudioConfig();
				if (studioConfig["builderVersion"] != null) {
					var activationCode = Convert.ToString(studioConfig["activationCode"]);
					env["activationCode"] = studioConfig["activationCode"];
					env["builderVersion"] = studioConfig["builderVersion"];
					// An install token is built only on /pages/home and only when an activation
					// code is set.
					if (p.Request.Path == "/pages/home" && !string.IsNullOrEmpty(activationCode)) {
						string ipAddress, hostName;
						AppBuilderUtilities.GetHostInfo(out ipAddress, out hostName);
						var install = new JObject();
						install["date"] = DateTime.UtcNow.ToString("O");
						install["activationCode"] = studioConfig["activationCode"];
						install["hostName"] = hostName;
						install["hostAddress"] = ipAddress;
						install["macAddress"] = AppBuilderUtilities.GetMacAddress();
						var installString = install.ToString();
						var json64 = TextUtility.ToBase64UrlEncoded(Encoding.UTF8.GetBytes(installString));
						// The signature is the base64url form of the MD5 hash text of the encoded
						// install JSON.
						var signature = TextUtility.ToBase64UrlEncoded(Encoding.UTF8.GetBytes(TextUtility.ToMD5Hash(json64)));
						// A signature that is not 43 characters long is replaced by its length
						// written as digits.
						if (signature.Length != 43) {
							signature = signature.Length.ToString();
						}
						// The token is the signature, then the encoded JSON, a dot, and the
						// base64url form of TextUtility.Hash over the encoded JSON.
						env["installToken"] = signature + json64 + "." + TextUtility.ToBase64UrlEncoded(Encoding.UTF8.GetBytes(TextUtility.Hash(json64)));
					}
				}
			}
			catch (Exception ex) {
				// Any failure puts its message in environment.error instead of failing the
				// settings call.
				env["error"] = ex.Message;
			}
			return json;
		}

		public override void LoadContent(HttpRequest request, HttpResponse response, SortedDictionary<string, string> content) {
			base.LoadContent(request, response, content);
		}

		public override void RegisterServices() {
			base.RegisterServices();
			RequestHandlers.Add("appbuilderreg", new AppBuilderRegServiceRequestHandler());
			RequestHandlers.Add("v2", new Rest.V2ServiceRequestHandler());
		}

		public override SortedDictionary<string, string> CorsConfiguration(HttpRequest request) {
			var responseHeaders = new SortedDictionary<string, string>();
			var origin = request.Headers["Origin"];
			// A request without an Origin header gets no CORS headers.
			if (!string.IsNullOrEmpty(origin)) {
				// new Uri throws if the origin is not an absolute URI.
				var u = new Uri(origin);
				// only the pages of this host and of the local machine may read the answers
				if (!u.IsLoopback && !u.Host.Equals(request.Url.Host, StringComparison.OrdinalIgnoreCase))
					return responseHeaders;
				// The origin is echoed back instead of *, because browsers reject a wildcard
				// origin when credentials are allowed.
				responseHeaders["Access-Control-Allow-Origin"] = origin;
				responseHeaders["Access-Control-Allow-Methods"] = string.Join(",", Rest.V2ServiceRequestHandlerBase.SupportedMethods);
				responseHeaders["Access-Control-Allow-Credentials"] = "true";
				var requestHeaders = request.Headers["Access-Control-Request-Headers"];
				if (!string.IsNullOrEmpty(requestHeaders)) {
					responseHeaders["Access-Control-Allow-Headers"] = requestHeaders;
				}
				var privateNetwork = request.Headers["Access-Control-Request-Private-Network"];
				// Private-network access is granted only when the preflight asks with the value
				// true, ignoring case.
				if (!string.IsNullOrEmpty(privateNetwork) && privateNetwork.Equals("true", StringComparison.OrdinalIgnoreCase)) {
					responseHeaders["Access-Control-Allow-Private-Network"] = "true";
				}
				responseHeaders["Access-Control-Expose-Headers"] = "content-disposition,etag";
				// Browsers may cache this preflight answer for 3600 seconds.
				responseHeaders["Access-Control-Max-Age"] = Convert.ToString(3600);
			}
			return responseHeaders;
		}

		public override bool ValidateRESTfulApiKey(HttpApplication app) {
			// A local request with no X-Forwarded-For header passes without an API key; other
			// requests go to the base check.
			if (CreateAppStudioUserIdentity()) {
				return true;
			}
			return base.ValidateRESTfulApiKey(app);
		}

		public override bool ValidateToken(string accessToken) {
			// The token velsalia-appstudio is accepted only from a local, unforwarded request;
			// every other token goes to the base check.
			if (accessToken == "velsalia-appstudio" && CreateAppStudioUserIdentity()) {
				return true;
			}
			return base.ValidateToken(accessToken);
		}

		bool CreateAppStudioUserIdentity() {
			// local requests are signed in as a developer; a request that a proxy forwarded is not local
			if (HttpContext.Current.Request.IsLocal && string.IsNullOrEmpty(HttpContext.Current.Request.Headers["X-Forwarded-For"])) {
				// The identity is a non-persistent forms ticket named appstudio with a 10 minute
				// timeout, holding only the Developer role.
				HttpContext.Current.User = new System.Security.Principal.GenericPrincipal(new FormsIdentity(new FormsAuthenticationTicket("appstudio", false, 10)), new string[] { "Developer" });
				return true;
			}
			return false;
		}
	}
}
